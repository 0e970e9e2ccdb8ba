using ZallaTia.Models;
using ZallaTia.Services;

using PropertyChanged;

using Realms;

using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Web.Services;

using RestfulAPI_SimDatabase;

using Serilog;

using SmartDockShared.Http;
using SmartDockShared.Http.Request;
using SmartDockShared.Http.Response;
using SmartDockShared.Snmp;
using SmartDockShared.Utils;

using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SmartDockShared.Models;

public class Site:RealmObject {
    [PrimaryKey]
    [DoNotNotify]
    public string Id { get; internal set; }
    [DoNotNotify]
    public string Name { get; private set; }
    [DoNotNotify]
    public bool IsAdmin { get; private set; }
    [DoNotNotify]
    public bool IsOwner { get; private set; }
    public IList<Dock> Docks { get; } = null!;
    public IList<Uplink> Uplinks { get; } = null!;
    public IList<Location> Locations { get; } = null!;
    public IList<Group> Groups { get; } = null!;
    public IList<Firmware> Firmwares { get; } = null!;

    /// <summary>
    /// Writes 1 to the clear-provision OID of each selected device that has that endpoint. Known
    /// docks with MQTTStatus false are left out. All writes run in parallel; a failure is only
    /// logged, never rethrown.
    /// </summary>
    public async Task SetClearFlagCmd(DiscoveredDevice[] discovereds, List<bool> deviceSelected_Ckb, Action<int>? progressCallback = null) {
        var eligible = new List<DiscoveredDevice>();
        for (int i = 0; i < discovereds.Length; i++) {
            // The selection list may be shorter than discovereds. Indices past its end count as
            // selected.
            if (i < deviceSelected_Ckb.Count && !deviceSelected_Ckb[i])
                continue;
            var discovered = discovereds[i];
            // Skip if offline
            var dockExist = Docks.FirstOrDefault(d => d.UUID == discovered.Variable.UUID.ToString());
            if (dockExist != null && dockExist.MQTTStatus == false) continue;
            if (discovered.Variable.Has_ClearProvision_Endpoint) {
                eligible.Add(discovered);
            }
        }
        var total = eligible.Count;
        int current = 0;
        await Task.WhenAll(eligible.Select(async device =>
        {
            try {
                await SmartDockShared.Snmp.SnmpManager.SetDeviceDataAsync(device.IPAddress, DeviceOID.ClearProvisionFlag, new Lextm.SharpSnmpLib.Integer32(1));
            } catch (Exception ex) {
                Log.Error($"SetClearFlagCmd failed for {device.IPAddress}: {ex.Message}");
            } finally {
                Interlocked.Increment(ref current);
                // Scales eligible completions onto a bar of discovereds.Length. Example: 3
                // eligible out of 10, after the second finishes: 2/3*10 = 6.67, reported as 6.
                // When nothing is eligible no task runs, so total is never a divisor.
                progressCallback?.Invoke((int)((float)current / total * discovereds.Length));
            }
        }).ToList());
        progressCallback?.Invoke(discovereds.Length); // Ensure bar fills
    }

    /// <summary>
    /// Brings the REST tables into line with the Realm dock list. If Realm holds no docks, every
    /// table is cleared. Otherwise each REST dock whose UUID has no Realm dock is removed, together
    /// with its cert, MQTT info and dock config. Each removal sits in its own try, so one failing
    /// table does not stop the rest.
    /// </summary>
    public void Check_Restful_and_Realm_Data_Correct() {
        if (Docks == null || Docks.Count == 0) {
            try {
                RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.Clear();
            } catch { }
            try {
                SitemqttcertsService.Sitemqttcertses?.ClearAllContent();
            } catch { }
            try {
                MqttinfoService.Mqttinfo1?.content?.Clear();
            } catch { }
            try {
                DockconfsService.Dockconfses?.content?.Clear();
            } catch { }
            SimulationDatabase.Save_RestfulAPI_Endpoint();
            return;
        } else if (DocksService.Docks1?.content == null || DocksService.Docks1.content.Count == 0)
            return;
        //Docks To Remove
        for (int i = DocksService.Docks1?.content?.Count - 1 ?? -1; i >= 0; i = Math.Min(i, DocksService.Docks1?.content?.Count ?? 0) - 1) {
            Dock_Restful_API? restDock = DocksService.Docks1?.content[i];
            var dockExist = Docks.Where(dock => dock.UUID == restDock.bleMeshProfile.uuid).FirstOrDefault();
            if (dockExist == null) {
                string upgroupID = restDock.uplinkGroupID;
                try {
                    DocksService.Docks1?.content?.RemoveAll(dock => dock.bleMeshProfile.uuid == restDock.bleMeshProfile.uuid); //delete dock restfulapi information
                } catch { }
                string deviceID = restDock.id;
                try {
                    // The cert's entityID and the dock config's dockID both hold the REST dock id.
                    SitemqttcertsService.Sitemqttcertses.RemoveEntityID(deviceID);//delete mqtt cert
                } catch { }
                try {
                    // Matches on the uplink group id because cmdEndpoint is built from the dock's
                    // uplinkGroupID when the dock is bound.
                    MqttinfoService.Mqttinfo1?.content?.RemoveAll(dock => dock.cmdEndpoint.Contains(upgroupID));//delete mqtt information
                } catch { }
                try {
                    DockconfsService.Dockconfses?.content?.RemoveAll(dock => dock.dockID == deviceID); //delete dock configuration information
                } catch { }
            }
        }
        SimulationDatabase.Save_RestfulAPI_Endpoint();
    }
    /// <summary>
    /// Binds the selected devices in four phases: create or reuse records, write the pin code,
    /// write the server URL, write the device key. It returns only docks that passed every write.
    /// Failures are keyed by device UUID.
    /// </summary>
    public async Task<(Dock[], Dictionary<Guid, Exception>)> StartAddDevicesAsync(DiscoveredDevice[] discovereds, List<bool> deviceSelected_Ckb, string pinCode, CancellationToken cancellationToken = default, Action<int>? progressCallback = null) {
        string serverUrl = "https://" + SmartDockSDK.Server_IP?.ToString() + ":8000";
        // The device receives the encrypted pin, while UpdateData_CertIdAsync below receives the
        // plain pinCode.
        var encryptedPinCode = AESCBCDecryptor.Encrypt2(pinCode);
        DiagnosticLog.Write(
            "-",
            "Bind Start",
            $"{discovereds.Length} device(s)",
            $"ServerUrl written to every device: {serverUrl}. This is built from the IP the user picked on the start page.");
        var added = new List<Dock>();
        var discountDock = new Dictionary<Guid, Exception>();
        var newDock_info = new List<(Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock)>();
        int deviceCount = discovereds.Length;
        // total = 20% bind + 20% pin + 30% url + 30% key
        var currentProgress = 0f;
        var progressLock = new object();
        // Progress is measured in units where discovereds.Length is a full bar, and deviceCount
        // equals discovereds.Length. With 5 devices, phase 1 adds 0.2 per index, reaching 1.0. If
        // 4 docks reach phase 2, each adds 0.25 (total 2.0). Phase 3 adds 0.375 each (total 3.5).
        // If 3 pass the URL step, phase 4 adds 0.5 each (total 5.0).
        var increment = (0.2f * deviceCount) / (discovereds.Length > 0 ? discovereds.Length : 1);
        void safeIncrementProgress(float increment) {
            // Phases 2 to 4 call this from parallel tasks. The lock keeps the float sum and the
            // order of callback values consistent.
            lock (progressLock) {
                currentProgress += increment;
                progressCallback?.Invoke((int)currentProgress);
            }
        }
        // phase 1(20%)
        for (int i = 0; i < discovereds.Length; i++) {
            try {
                // This continue, like the others in the loop, also skips the progress step at the
                // end of the loop. Skipped indices are made up only by the final callback.
                if (i < deviceSelected_Ckb.Count && !deviceSelected_Ckb[i])
                    continue;
                var discovered = discovereds[i];
                var deviceModel = discovered.Variable;
                string dockSiteID = DeviceModelHelper.Get_Site_From_Model(deviceModel.Model);
                var dockExist = Docks.FirstOrDefault(d => d.UUID == discovered.Variable.UUID.ToString());
                if (dockExist != null && dockExist.MQTTStatus == false) continue; //dont add dock if dock is offline
                if (dockExist != null) {
                    // An existing dock is rebound with the device key stored in its REST record.
                    // Without that record it is skipped and not reported.
                    var restDock = DocksService.Docks1?.content?.FirstOrDefault(d => d.bleMeshProfile.uuid == discovered.Variable.UUID.ToString());
                    if (restDock == null)
                        continue;
                    newDock_info.Add((dockExist, restDock.bleMeshProfile.deviceKey, discovered, false));
                } else {
                    //Add Device
                    DockData dockData;
                    string DockID = Guid.NewGuid().ToString();
                    string appKey = Guid.NewGuid().ToString("N");
                    // The same id goes into the REST uplinkGroupID, the cmd and dt topic paths and
                    // CreateDock.
                    string cmdEndpointUplinkGroupId = Guid.NewGuid().ToString(); //also used for dt endpoint path too
                    string model = deviceModel.Model;
                    // An unknown model throws here and is recorded under the device UUID by the
                    // catch below.
                    if (!Enum.TryParse<DeviceModel>(DeviceModelHelper.Get_DeviceModel_From_String(model).ToString(), out var Dockodel)) {
                        throw new Exception("Device model not found");
                    }
                    string dockname = SimulationDatabase.DockName;
                    // A Guid string is always 36 characters, so the last four are always present.
                    string createdDockName = dockname + "_" + deviceModel.UUID.ToString()[^4..].ToUpper();
                    var dock = new Dock_Restful_API {
                        bleMeshProfile = new BleMeshProfile {
                            appKeys = new List<string>(),
                            beginAddr = 101,
                            deviceKey = appKey,
                            id = Guid.NewGuid().ToString(),
                            proxyFeature = false,
                            uuid = deviceModel.UUID.ToString()
                        },
                        deleted = false,
                        dockConfig = new DockConfig {
                            id = Guid.NewGuid().ToString(),
                            idleTimeInSec = 0
                        },
                        firmware = new Firmware_API(),
                        firmwareQueried = new FirmwareQueried {
                            firmlets = new List<Firmlet>(),
                            id = "",
                            last = 0
                        },
                        groups = new List<Group_RestfulAPI> {
                            new() {
                                id = Guid.NewGuid().ToString(),
                                name = "App"
                            }
                        },
                        href = "/gdocks",
                        id = DockID,
                        lastDockStatusDate = DateTimeOffset.Now.ToUnixTimeSeconds(),
                        lastDockStatusID = Guid.NewGuid().ToString(),
                        loc = new Loc_API {
                            type = "Point",
                            coordinates = new List<double> {
                                 -1,
                                -1
                            }
                        },
                        locationID = Guid.NewGuid().ToString(),
                        macs = new List<Mac_API>
                        {
                            new() {
                                id = Guid.NewGuid().ToString(),
                                mac = deviceModel.MCUMACAddress.ToString(),
                                name = "IoT"
                            },
                            new() {
                                id = Guid.NewGuid().ToString(),
                                mac = deviceModel.EthMACAddress.ToString(),
                                name = "Ethernet"
                            }
                        },
                        model = deviceModel.Model,
                        mqttCertID = "",
                        name = createdDockName,
                        numAudios = 1,
                        numDPs = 2,
                        numEthernets = 1,
                        numHDMIs = 1,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2,
                        serialNo = deviceModel.SerialNo,
                        siteID = dockSiteID,
                        siteMqttCertID = Guid.NewGuid().ToString(),
                        uplinkGroupID = cmdEndpointUplinkGroupId,
                        wifiAP = " ",
                        zoneID = null
                    };
                    //add single device to docks list restfulapi
                    RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.Add(dock);
                    //Get Information.
                    var (CertPEM, PrivateKey, PrivKeyString, PubKeyString, CertHashString) = Certificate_Manager.GeneratePemCertificates();
                    var newMqttCert_ForDevice = new MQTT_Certs {
                        certificatePem = CertPEM,
                        entityID = dock.id,
                        href = "/sitemqttcerts",
                        id = Guid.NewGuid().ToString(),
                        privateKey = PrivateKey,
                        publicKey = PubKeyString,
                        siteID = dock.siteID,
                        thingName = "manageddock-hub-" + Guid.NewGuid().ToString(),
                        CertHashString = CertHashString
                    };

                    SitemqttcertsService.Sitemqttcertses?.AddCertToContent(newMqttCert_ForDevice);
                    var MQttServerinformation = new Mqtt_Information {
                        uri = RestfulAPI_ServerIP.ServerIP.ToString(),
                        rootCA = CertPEM,
                        topicRoot = SimulationDatabase.MQTTTopicRoot,
                        cmdEndpoint = SimulationDatabase.MQTTTopicRoot + $"/sites/{dockSiteID}/uplinkgroups/{cmdEndpointUplinkGroupId}" + "/cmd",	//uplink group
                        dtEndpoint = SimulationDatabase.MQTTTopicRoot + $"/sites/{dockSiteID}/uplinkgroups/{cmdEndpointUplinkGroupId}" + "/dt",
                    };
                    MqttinfoService.Mqttinfo1?.content?.Add(MQttServerinformation);
                    var newdockconf = new Dockconf {
                        dockID = DockID,
                        href = "/dockconfs",
                        id = Guid.NewGuid().ToString(),
                        idleTimeInSec = 0,
                        siteID = dockSiteID
                    };
                    DockconfsService.Dockconfses?.content?.Add(newdockconf);
                    //Add Site - Update Dock In Realm To Website
                    var dockPortNum = DeviceModelHelper.GetDockPortNumsByModel(Dockodel);
                    dockData = await CloudRest.CreateDock(DockID, deviceModel.UUID.ToString(), createdDockName, deviceModel.MCUMACAddress.ToString(), deviceModel.EthMACAddress.ToString(), deviceModel.SerialNo, DeviceModelHelper.Get_DeviceModelRealName(Dockodel), appKey, "CerID", "RD", "RD", cmdEndpointUplinkGroupId, dockSiteID, dockPortNum);
                    Dock NewAddedDock = await Realm.WriteAsync(() => {
                        //Telling Client to add it
                        var newdock = new Dock { Id = dockData.id };
                        Docks.Insert(0, newdock);
                        return newdock;
                    }, cancellationToken);
                    int tryCount2 = 0;
                    try {
                        await NewAddedDock.UpdateBindDataAsync(
                            dockData,
                            discovered.IPAddress.ToString(),
                            DateTime.Now.Ticks,
                            cmdEndpointUplinkGroupId,
                            dockSiteID,
                            "img_view.png");
                    } catch {
                        tryCount2 = 1;
                    }
                    // Only the Realm dock is deleted here. REST entries added above stay until
                    // Check_Restful_and_Realm_Data_Correct finds their UUID without a Realm dock.
                    if (tryCount2 == 1) {
                        await NewAddedDock.DeleteAsync();
                        throw new Exception("Dock Update Fail.");
                    }
                    newDock_info.Add((NewAddedDock, appKey, discovered, true));
                }
            } catch (Exception ex) {
                Log.Error($"StartAddDevicesAsync Phase 1 Error for index {i}: {ex.Message}");
                // TryAdd keeps the first exception if the UUID is already present.
                if (discovereds.Length > i) discountDock.TryAdd(discovereds[i].Variable.UUID, ex);
            }
            safeIncrementProgress(increment);
        }

        if (newDock_info.Count > 0) {
            var phase2Increment = (0.2f * deviceCount) / newDock_info.Count;
            // Phase 2: Parallel PinCode
            async Task<(Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock, bool isSuccess)> sendPinAsync((Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock) item) {
                bool success = true;
                // When the pin step does not apply, success stays true, so the device still goes
                // on to the URL step.
                if (SimulationDatabase.PindToConnectCheck && item.discovered.Variable.Has_PingCode_Endpoint) {
                    success = await Send_PinCode(item.discovered.IPAddress, encryptedPinCode);
                }
                safeIncrementProgress(phase2Increment);
                return (item.dock, item.deviceKey, item.discovered, item.isNewDock, success);
            }
            var pinResults = await Task.WhenAll(newDock_info.Select(sendPinAsync));
            foreach (var res in pinResults) {
                // A failed pin write is only logged. The dock still goes on to the URL and key
                // steps.
                if (res.isSuccess && SimulationDatabase.PindToConnectCheck && res.discovered.Variable.Has_PingCode_Endpoint) { //pass pin code
                    //update the cert to pin automatically
                    var dockTemp = res.dock;
                    try { await dockTemp.UpdateData_CertIdAsync(pinCode); } catch { }
                } else if (!res.isSuccess) {
                    DiagnosticLog.Write(
                        res.discovered.IPAddress?.ToString(),
                        "Bind Step 1 - PinCode",
                        "Failed",
                        "SNMP write of the PinCode failed. The APP cannot even write to this device.");
                }
            }
            // Delay
            await Task.Delay(200); // must delay as it seems db saving problem
            // The local functions capture this variable itself, not a copy. It may only be
            // reassigned after the previous phase's Task.WhenAll has completed. Otherwise running
            // tasks would add the wrong step.
            increment = (0.3f * deviceCount) / newDock_info.Count;
            // Phase 3: Parallel ServerURL
            async Task<(Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock, bool isSuccess, string uuid)> sendUrlAsync((Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock) item) {
                string uuid = item.dock.UUID;
                var success = await Send_ServerURL(item.discovered.IPAddress, serverUrl);
                safeIncrementProgress(increment);
                return (item.dock, item.deviceKey, item.discovered, item.isNewDock, success, uuid);
            }
            var urlResults = await Task.WhenAll(newDock_info.Select(sendUrlAsync));
            var newDockInfoFiltered = new List<(Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock)>();
            foreach (var res in urlResults) {
                if (res.isSuccess) {
                    newDockInfoFiltered.Add((res.dock, res.deviceKey, res.discovered, res.isNewDock));
                } else {
                    DiagnosticLog.Write(
                        res.discovered.IPAddress?.ToString(),
                        "Bind Step 2 - ServerUrl",
                        "Failed",
                        $"SNMP write of the ServerUrl failed. The device never received {serverUrl}.");
                    var ex = new Exception("Failed to set ServerURL");
                    // Dictionary.Add throws on a duplicate key, so a UUID already recorded keeps
                    // its earlier exception.
                    if (!discountDock.ContainsKey(Guid.Parse(res.dock.UUID)))
                        discountDock.Add(Guid.Parse(res.dock.UUID), ex);
                    // Only docks created in this call are deleted; previously bound docks are
                    // kept.
                    if (res.isNewDock) {
                        try { await res.dock.DeleteAsync(); } catch { }
                    } else {
                        Log.Error($"Existing Device {res.discovered.IPAddress} failed ServerURL check.");
                    }
                }
            }
            // Delay
            await Task.Delay(200); // must delay
            increment = newDockInfoFiltered.Count > 0 ? (0.3f * deviceCount) / newDockInfoFiltered.Count : 0f;
            if (newDockInfoFiltered.Count > 0) {
                // Phase 4: Parallel DeviceKey
                async Task<(Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock, bool isSuccess, string uuid)> sendKeyAsync((Dock dock, string deviceKey, DiscoveredDevice discovered, bool isNewDock) item) {
                    string uuid = item.dock.UUID;
                    var success = await Send_DeviceKey(item.discovered.IPAddress, item.deviceKey);
                    safeIncrementProgress(increment);
                    return (item.dock, item.deviceKey, item.discovered, item.isNewDock, success, uuid);
                }
                var keyResults = await Task.WhenAll(newDockInfoFiltered.Select(sendKeyAsync));
                // Phase 5: update final
                foreach (var res in keyResults) {
                    if (res.isSuccess) {
                        try {
                            var dockRealtemp = res.dock;
                            await dockRealtemp.UpdateData_IPAddressAsync(res.discovered.IPAddress.ToString());
                            var dockmodel = DeviceModelHelper.Get_Site_From_Model(res.discovered.Variable.Model);
                            await dockRealtemp.UpdateData_SiteIDAsync(dockmodel);

                            await dockRealtemp.UpdateDataAsync(new DockStatusData());
                            added.Add(dockRealtemp);
                            DiagnosticLog.Write(
                                res.discovered.IPAddress?.ToString(),
                                "Bind All Steps",
                                "OK",
                                "PinCode, ServerUrl and DeviceKey were all written successfully. If this device still does not connect, the outbound path from the device back to the APP is the problem, not the APP to device path.");
                        } catch (Exception ex) {
                            Log.Error($"Final Update Error: {ex.Message}");
                            DiagnosticLog.Write(
                                res.discovered.IPAddress?.ToString(),
                                "Bind Final Update",
                                "Failed",
                                ex.Message);
                        }
                    } else {
                        DiagnosticLog.Write(
                            res.discovered.IPAddress?.ToString(),
                            "Bind Step 3 - DeviceKey",
                            "Failed",
                            "SNMP write of the DeviceKey failed after the ServerUrl succeeded.");
                        var ex = new Exception("Failed to set DeviceKey");
                        if (!discountDock.ContainsKey(Guid.Parse(res.dock.UUID)))
                            discountDock.Add(Guid.Parse(res.dock.UUID), ex);
                        if (res.isNewDock) {
                            try { await res.dock.DeleteAsync(); } catch { }
                        } else {
                            Log.Error($"Existing Device {res.discovered.IPAddress} failed DeviceKey check.");
                        }
                    }
                }
            } else {
                // No dock reached the key step, so the last 30% is added in one step.
                safeIncrementProgress(0.3f * deviceCount);
            }
        } else {
            progressCallback?.Invoke(discovereds.Length);
        }
        progressCallback?.Invoke(discovereds.Length);
        // The SNMP writes take no token, so cancellation is seen only in the Realm write and here.
        // A cancelled call throws and does not return the docks bound so far.
        cancellationToken.ThrowIfCancellationRequested();

        return (added.ToArray(), discountDock);
    }
    /// <summary>
    /// Set MQTT PinCode/Certificate ID.
    /// </summary>
    private async Task<bool> Send_PinCode(IPAddress iPAddress, string pinCode) {
        // Two attempts, 10 ms apart. A false result and an exception are both retried. Returns
        // false after the second failure and never throws.
        int tryCount = 2;
        await Task.Delay(5);//be neccessary
        for (int tryTime = 0; tryTime < tryCount; tryTime++) {
            try {
                if (!await SnmpManager.SetDeviceDataAsync(iPAddress, DeviceOID.PinCode, new Lextm.SharpSnmpLib.OctetString(Encoding.UTF8.GetBytes(pinCode)))) {
                    if (tryTime >= tryCount - 1) { Log.Error("Failed to set PinCode"); return false; }
                    await Task.Delay(10);
                    continue;
                }
                return true;
            } catch (Exception ex) {
                if (tryTime >= tryCount - 1) { Log.Error("Failed to set PinCode: " + ex.Message);  return false; }
                await Task.Delay(10);
            }
        }
        return false;
    }

    /// <summary>
    /// Set MQTT DeviceKey.
    /// </summary>
    private async Task<bool> Send_DeviceKey(IPAddress iPAddress, string deviceKey) {
        int tryCount = 2;
        for (int tryTime = 0; tryTime < tryCount; tryTime++) {
            try {
                if (!await SnmpManager.SetDeviceDataAsync(iPAddress, DeviceOID.DeviceKey, new Lextm.SharpSnmpLib.OctetString(Encoding.UTF8.GetBytes(deviceKey)))) {
                    if (tryTime >= tryCount - 1) { Log.Error("Failed to set DeviceKey"); return false; }
                    await Task.Delay(10);
                    continue;
                }
                return true;
            } catch (Exception ex) {
                if (tryTime >= tryCount - 1) { Log.Error("Failed to set DeviceKey: " + ex.Message); return false; }
                await Task.Delay(10);
            }
        }
        return false;
    }
    /// <summary>
    /// Set MQTT ServerURL.
    /// </summary>
    private async Task<bool> Send_ServerURL(IPAddress iPAddress, string serverUrl) {
        serverUrl = Regex.Replace(serverUrl, "%[0-9]+", "");

        // MQTT（https/http）：Pick out：ip，port
        var match = Regex.Match(serverUrl, @"^(https?://)([0-9a-fA-F:]+):(\d+)(.*)$");
        if (match.Success && !serverUrl.Contains('[')) {
            // if there is no "[]" will add it
            string scheme = match.Groups[1].Value;        // "https://"
            string ip = match.Groups[2].Value;           // IPv6 address
            string port = match.Groups[3].Value;         // port
            string rest = match.Groups[4].Value;         // other ：/chsProj

            // add "[]"
            serverUrl = $"{scheme}[{ip}]:{port}{rest}";
        }
        int tryCount = 2;
        await Task.Delay(5);//be neccessary
        for (int tryTime = 0; tryTime < tryCount; tryTime++) {
            try {
                if (!await SnmpManager.SetDeviceDataAsync(iPAddress, DeviceOID.ServerUrl, new Lextm.SharpSnmpLib.OctetString(Encoding.UTF8.GetBytes(serverUrl)))) {
                    if (tryTime >= tryCount - 1) { Log.Error("Failed to set ServerUrl"); return false; }
                    await Task.Delay(10);
                    continue;
                }
                return true;
            } catch (Exception ex) {
                if (tryTime >= tryCount - 1) { Log.Error("Failed to set ServerUrl: " + ex.Message); return false; }
                await Task.Delay(10);
            }
        }
        return false;
    }
    public async Task StartRemoveDevicesAsync(Dock[] devices) {
        foreach (var device in devices) {
            await device.SendRemoveAsync();
        }
    }
    public async Task StartRemoveAllDevicesAsync() {
        foreach (var device in Docks) {
            await device.SendRemoveAsync();
        }
    }
    //fill data into site
    public async Task AddDocksFromBackupData(IList<Dock> docks) {
        // WriteAsync here needs a return value; the returned Dock is not added to Docks and is
        // discarded by the caller.
        await Realm.WriteAsync(() => {
            foreach (var dock in docks) {
                Docks.Add(dock);
            }
            return new Dock();
        });
    }
    //set all offline
    public async Task SetAllDevicesOfflineAsync() {
        foreach (var device in Docks) {
            await device.UpdateData_MQTTStatusAndWordAsync(true, LanguageManagerShared.Site_Offline);
        }
    }
    public async Task SetAllDevicesOfflineWordAsync() {
        foreach (var device in Docks) {
            await device.UpdateData_ConnectStatusUIAsync(LanguageManagerShared.Site_Offline);
        }
    }
    //set all unselected
    public async Task SetAllDevicesUnselectAsync() {
        foreach (var device in Docks) {
            await device.UpdateData_BeSelectedToDeleteAsync(false);
        }
    }

    public async Task SetAllOfflineandUnselectedAsync() {
        // One call receives the whole list, so no per-dock loop is needed. An empty list does
        // nothing.
        var firstDock = Docks?.FirstOrDefault();
        if (firstDock != null)
            await firstDock.UpdateData_AllOfflineandUnselectedAsync(Docks);
    }
}
