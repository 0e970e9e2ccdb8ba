using MQTTnet;
using MQTTnet.Server;
using MQTTnet.Protocol;
using MQTTnet.Exceptions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using ZallaTia.Services;
using SmartDockShared;
using SmartDockShared.Models;
using System.Net.NetworkInformation;
using SmartDockShared.Utils;
using System.Diagnostics;
using SmartDockShared.Http.Response;
using Serilog;
using System.Runtime.InteropServices;
using SmartDockShared.Snmp;
using System;
using Lextm.SharpSnmpLib;
using System.Collections.Concurrent;
using ZallaTia.Models;
using Dock = SmartDockShared.Models.Dock;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using RestfulAPI_Server.Web.Services;

namespace MQTTnet.Samples.Server
{
    /// <summary>
    /// Hosts the TLS MQTT broker, tracks which client IDs are connected, and routes device
    /// publishes by topic suffix into the dock model. All dock model changes are posted to
    /// _mainThreadContext.
    /// </summary>
    public static class Server_Simple_Samples
    {
        public static MqttServer? mqttServer;
        public static X509Certificate2[] ServerCertificates;
        /// <summary>
        /// Connected client IDs; written only under _semaphoreMQTT.
        /// </summary>
        public static List<string> MQTT_Client_List = new List<string>();

        private static readonly SemaphoreSlim _semaphoreMQTT = new SemaphoreSlim(1, 1); // SemaphoreSlim to manage access to the MQTT client list and message handling asynchronously
        private static readonly SemaphoreSlim _semaphoreSNMP = new SemaphoreSlim(1, 1); // SemaphoreSlim to manage access to the SNMP client asynchronously
        /// <summary>
        /// Lets only one RefreshADockMQTTStatusAsync run at a time.
        /// </summary>
        private static readonly SemaphoreSlim _semaphoreRefreshStatus = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Connections with this ID are logged as the app's own client rather than a device.
        /// </summary>
        public const string AppOwnClientId = "Myself_Client";

        /// <summary>
        /// Handlers dereference this with no null check, so it must be set before the broker
        /// starts.
        /// </summary>
        public static SynchronizationContext? _mainThreadContext;

        private static CancellationTokenSource? CtsForRecieveVersionEvent;

        private static CancellationTokenSource? ForRefreshInUseCount;

        /// <summary>
        /// MinValue makes the first cancelled debounce call always refresh.
        /// </summary>
        private static DateTime lastRefreshTime = DateTime.MinValue;

        private static DateTime DateTime1;

        /// <summary>
        /// Starts the TLS broker on port 8883 bound to SmartDockSDK.Server_IP, TLS 1.2 only.
        /// certs[0] is the server certificate; it is kept in ServerCertificates for restarts and
        /// for the client check. Every client certificate goes through ValidateClientCertificate,
        /// and revocation is not checked.
        /// </summary>
        public static async Task Run_Minimal_Server(X509Certificate2[] certs)
        {
            ServerCertificates = certs;

            var mqttFactory = new MqttServerFactory();

            var mqttServerOptionsBuilder = new MqttServerOptionsBuilder()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointPort(8883)
                .WithEncryptionCertificate(certs[0])
                .WithClientCertificate(ValidateClientCertificate, checkCertificateRevocation: false)
                .WithEncryptionSslProtocol(SslProtocols.Tls12);

            // The builder has separate setters per address family, so the branch follows
            // Server_IP's family.
            if (SmartDockSDK.Server_IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                mqttServerOptionsBuilder.WithDefaultEndpointBoundIPV6Address(SmartDockSDK.Server_IP)
                                   .WithEncryptedEndpointBoundIPV6Address(SmartDockSDK.Server_IP);
            }
            else // 預設為 IPv4
            {
                mqttServerOptionsBuilder.WithDefaultEndpointBoundIPAddress(SmartDockSDK.Server_IP)
                                   .WithEncryptedEndpointBoundIPAddress(SmartDockSDK.Server_IP);
            }

            var mqttServerOptions = mqttServerOptionsBuilder.Build();

            Log.Information($"Starting MQTT Server on {SmartDockSDK.Server_IP} (Family: {SmartDockSDK.Server_IP.AddressFamily})");

            mqttServer = mqttFactory.CreateMqttServer(mqttServerOptions);

            // Handlers are attached before StartAsync so that no early connection or publish is
            // missed.
            mqttServer.ClientConnectedAsync += OnClientConnected;
            mqttServer.ClientDisconnectedAsync += OnClientDisconnected;
            mqttServer.InterceptingPublishAsync += MqttServer_InterceptingPublishAsync;

            await mqttServer.StartAsync();
        }

        /// <summary>
        /// Stops and disposes any running broker, ignoring errors, then waits 5 s and builds a new
        /// one with the same options and handlers. Needs ServerCertificates from
        /// Run_Minimal_Server; without it the build throws and false is returned.
        /// RestartErrorMessage is set only on failure and never cleared here, so read it only after
        /// a false result.
        /// </summary>
        public static async Task<bool> Restart_MQTT_Server()
        {


            try
            {
                if (mqttServer is not null)
                {
                    await mqttServer.StopAsync();
                    mqttServer.Dispose();
                    mqttServer = null;
                }
            }
            catch (Exception)
            {
            }

            await Task.Delay(5000);

            try
            {
                var mqttFactory = new MqttServerFactory();

                var mqttServerOptionsBuilder = new MqttServerOptionsBuilder()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointPort(8883)
                .WithEncryptionCertificate(ServerCertificates[0])
                .WithClientCertificate(ValidateClientCertificate, checkCertificateRevocation: false)
                .WithEncryptionSslProtocol(SslProtocols.Tls12);

                if (SmartDockSDK.Server_IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    mqttServerOptionsBuilder.WithDefaultEndpointBoundIPV6Address(SmartDockSDK.Server_IP)
                                       .WithEncryptedEndpointBoundIPV6Address(SmartDockSDK.Server_IP);
                }
                else // 預設為 IPv4
                {
                    mqttServerOptionsBuilder.WithDefaultEndpointBoundIPAddress(SmartDockSDK.Server_IP)
                                       .WithEncryptedEndpointBoundIPAddress(SmartDockSDK.Server_IP);
                }

                var mqttServerOptions = mqttServerOptionsBuilder.Build();

                mqttServer = mqttFactory.CreateMqttServer(mqttServerOptions);

                // A new server instance has no handlers, so they must be attached again.
                mqttServer.ClientConnectedAsync += OnClientConnected;
                mqttServer.ClientDisconnectedAsync += OnClientDisconnected;
                mqttServer.InterceptingPublishAsync += MqttServer_InterceptingPublishAsync;

                await mqttServer.StartAsync();

                return true;
            }
            catch (Exception ex)
            {
                RestartErrorMessage = ex.Message;

                return false;
            }
        }

        /// <summary>
        /// Adds the client ID under _semaphoreMQTT, with no duplicates. The dock refresh runs after
        /// the release and passes false, so the in-use count is not refreshed here.
        /// </summary>
        private static async Task OnClientConnected(ClientConnectedEventArgs e)
        {


            if (e.ClientId == AppOwnClientId)
            {
                DiagnosticLog.Write(e.ClientId, "MQTT Client Connected", "Connected (APP itself)", "This is the APP's own MQTT client, not a device. If this line is missing, the APP's own MQTT broker or client failed to start.");
            }
            else
            {
                DiagnosticLog.Write(e.ClientId, "MQTT Client Connected", "Connected", "The device completed TLS and reached the MQTT broker. See the MQTT Client ID Mapping line for which device this is.");
            }

            await _semaphoreMQTT.WaitAsync();

            try
            {
                if (!MQTT_Client_List.Contains(e.ClientId))
                {
                    MQTT_Client_List.Add(e.ClientId);
                }

            }
            catch { }
            finally
            {
                _semaphoreMQTT.Release();
            }

            await RefreshADockMQTTStatusAsync(e.ClientId, false);
        }

        /// <summary>
        /// Removes the ID under _semaphoreMQTT, then refreshes the dock and, through the true flag,
        /// the in-use count.
        /// </summary>
        private static async Task OnClientDisconnected(ClientDisconnectedEventArgs e)
        {


            Log.Debug($"MQTT Client disconnected: {e.ClientId}, Reason: {e.DisconnectType}");

            DiagnosticLog.Write(e.ClientId, "MQTT Client Disconnected", e.DisconnectType.ToString(), e.ClientId == AppOwnClientId ? "This is the APP's own MQTT client, not a device." : "The device had connected before. Connecting then dropping is a different problem from never connecting. See the MQTT Client ID Mapping line for which device this is.");

            await _semaphoreMQTT.WaitAsync();

            try
            {
                if (MQTT_Client_List.Contains(e.ClientId))
                {
                    MQTT_Client_List.Remove(e.ClientId);
                }

            }
            catch { }
            finally
            {
                _semaphoreMQTT.Release();
            }

            await RefreshADockMQTTStatusAsync(e.ClientId, true);
        }

        /// <summary>
        /// ValidateClientCertificateAsync contains no await, so blocking on it here returns at
        /// once.
        /// </summary>
        private static bool ValidateClientCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            return ValidateClientCertificateAsync(certificate, ServerCertificates).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks run in this order: no certificate, no loaded database, SHA-1 hash found in the
        /// database, hash equal to the server's own certificate thumbprint. Anything else, or any
        /// exception, rejects the client. A match with the server's own certificate is accepted
        /// without a log line.
        /// </summary>
        private static async Task<bool> ValidateClientCertificateAsync(X509Certificate? clientCert, X509Certificate2[] serverCerts)
        {
            // check if the client certificate is of the type and thumbprint we want - return true
            // if it is and false if it isn't
            if (clientCert == null)
            {
                DiagnosticLog.Write("Local", "MQTT Client Certificate", "No Certificate", "A client reached port 8883 and started TLS but sent no certificate. The network path is fine.");
                return false;
            }

            if (SitemqttcertsService.Sitemqttcertses is null)
            {
                DiagnosticLog.Write("Local", "MQTT Client Certificate", "Server Cert Missing", "The APP has no certificate database loaded. This is an APP side problem, not a network problem.");
                return false;
            }

            try
            {
                MQTT_Certs? certs1 = SitemqttcertsService.Sitemqttcertses.GetCertFromHashString(clientCert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA1));

                if (certs1 is not null)
                {
                    DiagnosticLog.Write("Local", "MQTT Client Certificate", "Accepted", "TLS handshake reached the APP and the certificate was recognized. EntityID=" + certs1.entityID);
                    return true;
                }

                // Thumbprint is SHA-1 hex, so it is compared case-insensitively with the same hash
                // of the client certificate.
                if (clientCert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA1).Equals(ServerCertificates[0].Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                DiagnosticLog.Write("Local", "MQTT Client Certificate", "Unknown Certificate", "TLS handshake reached the APP but this certificate is not in the database. This is a certificate problem, not a network problem. Client Cert=" + clientCert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA1));

                return false;
            }
            catch (Exception e)
            {
                DiagnosticLog.Write("Local", "MQTT Client Certificate", "Exception", e.Message);
                return false;
            }
        }

        private static async Task MqttServer_InterceptingPublishAsync(InterceptingPublishEventArgs e)
        {
            await Task.Delay(10);

            Log.Debug($"Message published by {e.ClientId} on topic {e.ApplicationMessage.Topic}: {Encoding.UTF8.GetString(e.ApplicationMessage.Payload)}");


            // The main-thread context must never block waiting on this semaphore. This handler
            // holds it while awaiting work posted to that context, and that work would then never
            // run.
            await _semaphoreMQTT.WaitAsync();

            try
            {
                string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                string topic = e.ApplicationMessage.Topic.ToString();

                // Appends to one file per local day, named yyyyMMdd.txt, under DebugLogPath. The
                // write happens while _semaphoreMQTT is held, so entries from concurrent publishes
                // never interleave. If the write throws, the outer catch takes it and the topic is
                // not handled.
                if (RestfulAPI_SimDatabase.SimulationDatabase.MQTTDebugLogEnable)
                {
                    string logFileName = DateTime.Now.ToString("yyyyMMdd") + ".txt";

                    string fullPath = Path.Combine(RestfulAPI_SimDatabase.SimulationDatabase.DebugLogPath, logFileName);

                    string separator = new string('-', 50);

                    string formatterText2 = $"{Environment.NewLine}ClientId: {e.ClientId}{Environment.NewLine}Topic: {topic}{Environment.NewLine}Payload: {payload}{Environment.NewLine}{separator}{Environment.NewLine}{Environment.NewLine}";

                    File.AppendAllText(fullPath, $"{separator}{Environment.NewLine}[{DateTime.Now:HH:mm:ss}] MQTT Server Intercepting {formatterText2}");
                }

                // Matched by suffix. A topic ending in any of these segments is handled here and
                // never reaches RecieveEventSDKHandler. The two OSD topics below must match
                // exactly under MQTTTopicRoot.
                if (topic.EndsWith("/dt/chipversion"))
                {
                    string fWModelName;
                    string majorVersion;

                    string newTypeMQTTReport_FWVersion = "";

                    Dock? dock = null;

                    DeviceModel dudeviceModel = DeviceModel.Unknown;

                    string dudockPin = "";

                    string diPAddress = "";

                    Chip_Version reportVersion_Value;

                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                    // Dock fields are read on the main-thread context. tcs is set in finally, so
                    // the wait below ends on every path, including the early returns, which also
                    // skip the PIN check. The PIN check runs after tcs is set, so this handler may
                    // already have moved on when it starts.
                    _mainThreadContext!.Post(_ =>
                    {
                        try
                        {
                            // Takes the first dock, in list order, whose non-blank UplinkGroupID
                            // occurs anywhere in the topic.
                            dock = SmartDockSDK.Instance.DockNaviSite.Docks.FirstOrDefault(dock => !string.IsNullOrWhiteSpace(dock.UplinkGroupID) && topic.Contains(dock.UplinkGroupID));

                            if (dock is null)
                            {
                                return;
                            }

                            if (dock.Model == DeviceModel.Unknown)
                            {
                                return;
                            }

                            dudeviceModel = dock.Model;

                            dudockPin = dock.CertId;


                            if (dock.IPAddress is null)
                            {
                                diPAddress = "";
                            }
                            else
                            {
                                diPAddress = dock.IPAddress;
                            }
                        }
                        catch { }
                        finally
                        {
                            tcs.SetResult(true);
                        }

                        // The PIN push runs when the check is enabled, a code is configured, and
                        // the dock's CertId differs from it. It is fire-and-forget. The encrypted
                        // code is written by SNMP to the dock's IP, and CertId is updated back on
                        // the main-thread context only if the write succeeds. _semaphoreSNMP keeps
                        // these writes one at a time. An empty IP makes IPAddress.Parse throw, and
                        // the catch absorbs it.
                        if (RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck && !string.IsNullOrWhiteSpace(RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode) && dudockPin != RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode)
                        {
                            _ = Task.Run(async () =>
                            {
                                await _semaphoreSNMP.WaitAsync();

                                try
                                {
                                    if (dock is null)
                                    {
                                        return;
                                    }

                                    if (dudeviceModel == DeviceModel.Unknown)
                                    {
                                        return;
                                    }

                                    string Encryption = RestfulAPI_Server.Utils.AESCBCDecryptor.Encrypt2(RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode!);

                                    if (await SnmpManager.SetDeviceDataAsync(System.Net.IPAddress.Parse(diPAddress), DeviceOID.PinCode, new OctetString(Encoding.UTF8.GetBytes(Encryption)), 3000))
                                    {
                                        _mainThreadContext.Post(async _ =>
                                        {
                                            await dock.UpdateData_CertIdAsync(RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode);
                                        }, null);
                                    }

                                    return;
                                }
                                catch (Exception) { return; }
                                finally
                                {
                                    _semaphoreSNMP.Release();
                                }
                            });
                        }
                    }, null);


                    // Continues only after the posted lookup has filled dudeviceModel, dudockPin
                    // and diPAddress.
                    await tcs.Task;

                    // Models outside Enable_Model skip all version handling. This includes
                    // Unknown, which is left when no dock matched.
                    if (DeviceModelHelper.Enable_Model.Contains(dudeviceModel))
                    {
                        newTypeMQTTReport_FWVersion = "";
                        // The six flags, in order MCU, Display, PD, USB1, USB2, USB3, say which
                        // chips must match for a package to be accepted.
                        DeviceModelHelper.Get_FW_Bin_Detail(dudeviceModel, out bool check1, out bool check2, out bool check3, out bool check4, out bool check5, out bool check6);

                        Dictionary<string, string> chipName = new Dictionary<string, string>();

                        JObject jsonObject = JObject.Parse(payload);

                        FlattenJson(jsonObject, chipName);

                        if (chipName is not null)
                        {

                            // A non-empty "version", at any depth because of FlattenJson, takes
                            // precedence later. The dock is then updated with it and the model's
                            // real name instead of the matched package.
                            if (chipName.ContainsKey("version") && !string.IsNullOrEmpty(chipName["version"]))
                            {
                                newTypeMQTTReport_FWVersion = chipName["version"];
                            }

                            if (DeviceModelHelper.ChipNameofReport is not null)
                            {
                                reportVersion_Value = new Chip_Version();
                                Chip_Version reportVersion_Name = new Chip_Version();

                                foreach (KeyValuePair<string, string> kvp in chipName)
                                {
                                    // These keys are never looked up in ChipNameofReport;
                                    // "version" is already taken above.
                                    if (kvp.Key == "sessID" || kvp.Key == "meshAddr" || kvp.Key == "version")
                                    {
                                        continue;
                                    }
                                    // If the lookup throws for a key, the catch skips that key and
                                    // the loop continues.
                                    try
                                    {
                                        if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "MCU")
                                        {
                                            reportVersion_Value.MCU = kvp.Value;

                                            reportVersion_Name.MCU = kvp.Key;
                                        }
                                        else if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "Display")
                                        {
                                            reportVersion_Value.Display = kvp.Value;

                                            reportVersion_Name.Display = kvp.Key;
                                        }
                                        else if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "PD")
                                        {
                                            reportVersion_Value.PD = kvp.Value;

                                            reportVersion_Name.PD = kvp.Key;
                                        }
                                        else if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "USB1")
                                        {
                                            reportVersion_Value.USB1 = kvp.Value;

                                            reportVersion_Name.USB1 = kvp.Key;
                                        }
                                        else if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "USB2")
                                        {
                                            reportVersion_Value.USB2 = kvp.Value;

                                            reportVersion_Name.USB2 = kvp.Key;
                                        }
                                        else if (DeviceModelHelper.ChipNameofReport[kvp.Key] == "USB3")
                                        {
                                            reportVersion_Value.USB3 = kvp.Value;

                                            reportVersion_Name.USB3 = kvp.Key;
                                        }

                                    }
                                    catch (Exception) { }
                                }

                                if (DeviceModelHelper.ChipNameofBinFile is not null)
                                {
                                    majorVersion = RestfulAPI_SimDatabase.SimulationDatabase.FW_Packet_Nodata_Word;
                                    fWModelName = RestfulAPI_SimDatabase.SimulationDatabase.FW_Packet_Nodata_Word;

                                    bool machingMCU = false;
                                    bool machingDisplay = false;
                                    bool machingPD = false;
                                    bool machingUSB1 = false;
                                    bool machingUSB2 = false;
                                    bool machingUSB3 = false;

                                    foreach (ZallaTia.Models.FirmZIP firmZIP in RestfulAPI_Server.Web.Services.FirmwareurlsService.Firmwareurls1?.content ?? Enumerable.Empty<ZallaTia.Models.FirmZIP>())
                                    {
                                        if(firmZIP.name is not null)
                                        {
                                            // Only packages whose name contains the model's real
                                            // name are considered.
                                            if (firmZIP.name.Contains(DeviceModelHelper.Get_DeviceModelRealName(dudeviceModel)))
                                            {
                                                // Reset per package so that matches found in one
                                                // package never count toward another.
                                                machingMCU = false;
                                                machingDisplay = false;
                                                machingPD = false;
                                                machingUSB1 = false;
                                                machingUSB2 = false;
                                                machingUSB3 = false;

                                                if (firmZIP.firmlets is not null)
                                                {
                                                    foreach (Firmlets firmlet in firmZIP.firmlets)
                                                    {
                                                        string fileVersion = firmlet.version.Replace("v", "").Replace("V", "").ToLower();

                                                        if (check1)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "MCU")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.MCU))
                                                                {
                                                                    machingMCU = true;
                                                                }
                                                            }
                                                        }

                                                        if (check2)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "Display")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.Display))
                                                                {
                                                                    machingDisplay = true;
                                                                }
                                                            }
                                                        }

                                                        if (check3)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "PD")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.PD))
                                                                {
                                                                    machingPD = true;
                                                                }
                                                            }
                                                        }

                                                        if (check4)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "USB1")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.USB1))
                                                                {
                                                                    machingUSB1 = true;
                                                                }
                                                            }
                                                        }

                                                        if (check5)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "USB2")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.USB2))
                                                                {
                                                                    machingUSB2 = true;
                                                                }
                                                            }
                                                        }

                                                        if (check6)
                                                        {
                                                            if (DeviceModelHelper.ChipNameofBinFile.ContainsKey(firmlet.name) && DeviceModelHelper.ChipNameofBinFile[firmlet.name] == "USB3")
                                                            {
                                                                if (Is_The_Same_FW_Version(fileVersion, reportVersion_Value.USB3))
                                                                {
                                                                    machingUSB3 = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // A package is accepted when every chip flagged by
                                                // Get_FW_Bin_Detail matched a firmlet in it;
                                                // unflagged chips are ignored. Example: with only
                                                // check1 and check3 set, matching MCU and PD is
                                                // enough. The first accepted package wins. If none
                                                // is accepted, majorVersion and fWModelName keep
                                                // FW_Packet_Nodata_Word.
                                                if (
                                                    (machingMCU || (!check1)) &&
                                                    (machingDisplay || (!check2)) &&
                                                    (machingPD || (!check3)) &&
                                                    (machingUSB1 || (!check4)) &&
                                                    (machingUSB2 || (!check5)) &&
                                                    (machingUSB3 || (!check6))
                                                    )
                                                {
                                                    majorVersion = firmZIP.version is null ? "" : firmZIP.version;
                                                    fWModelName = firmZIP.name;
                                                    break;
                                                }
                                            }

                                        }
                                    }

                                    TaskCompletionSource<bool> tcs2 = new TaskCompletionSource<bool>();

                                    // Posted and awaited through tcs2. _semaphoreMQTT stays held
                                    // until the dock has the new versions, so the next publish is
                                    // handled only after that.
                                    _mainThreadContext!.Post(async _ =>
                                    {
                                        try
                                        {
                                            if (dock is not null && fWModelName is not null && majorVersion is not null)
                                            {
                                                if (string.IsNullOrEmpty(newTypeMQTTReport_FWVersion))
                                                {

                                                    await dock.UpdateData_FWMainVer2Async(majorVersion, fWModelName, reportVersion_Value.MCU, reportVersion_Value.Display, reportVersion_Value.PD, reportVersion_Value.USB1, reportVersion_Value.USB2, reportVersion_Value.USB3);
                                                }
                                                else
                                                {

                                                    await dock.UpdateData_FWMainVer2Async(newTypeMQTTReport_FWVersion, DeviceModelHelper.Get_DeviceModelRealName(dock.Model), reportVersion_Value.MCU, reportVersion_Value.Display, reportVersion_Value.PD, reportVersion_Value.USB1, reportVersion_Value.USB2, reportVersion_Value.USB3);
                                                }

                                                if (RecieveVersionEventHandler1 is not null)
                                                {
                                                    DebounceForRecieveVersionEvent(e.ApplicationMessage.Topic, payload, dock.Model.ToString());
                                                }
                                            }

                                        }
                                        catch { }
                                        finally { tcs2.SetResult(true); }
                                    }, null);

                                    await tcs2.Task;
                                }

                            }
                        }
                    }
                }
                else if (topic.EndsWith("/dt/dockstatuses"))
                {
                    DockStatusMQTT? dockStatusMQTT1 = null;
                    dockStatusMQTT1 = JsonConvert.DeserializeObject<DockStatusMQTT>(payload);

                    if (dockStatusMQTT1 is not null)
                    {
                        if (dockStatusMQTT1.Data is not null && dockStatusMQTT1.Data.Count >= 1)
                        {
                            // Posted without awaiting, so _semaphoreMQTT is released before the
                            // status is applied. The in-use count is refreshed even when no dock
                            // matches. Data.Count >= 1 is what lets Set_DockStatus_To_DockAsync
                            // read Data[0].
                            _mainThreadContext!.Post(async _ =>
                            {
                                try
                                {
                                    Dock? dock = SmartDockSDK.Instance.DockNaviSite.Docks.FirstOrDefault(dock => dock.UplinkGroupID is not null && topic.Contains(dock.UplinkGroupID));

                                    if (dock is not null)
                                    {
                                        await Set_DockStatus_To_DockAsync(dock, dockStatusMQTT1, false, e.ClientId);
                                    }
                                    DebounceForRefreshInUseCount();
                                }
                                catch { }

                            }, null);
                        }
                    }
                }
                else if (topic.EndsWith("/dt/reset"))
                {
                    // The device is found in the REST dock list by uplink group ID. With no match,
                    // the reset message does nothing.
                    ZallaTia.Models.Dock_Restful_API? dock_Restful_API = RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.FirstOrDefault(dock => topic.Contains(dock.uplinkGroupID));

                    if (dock_Restful_API is not null)
                    {
                        // Each removal has its own try, so one failure never stops the others.
                        // StartRemoveDevicesAsync is not awaited.
                        _mainThreadContext!.Post(async _ =>
                        {
                            try
                            {
                                Dock? dock = SmartDockSDK.Instance.DockNaviSite.Docks.FirstOrDefault(dock => dock.UUID == dock_Restful_API.bleMeshProfile.uuid);

                                string upgroupID = dock_Restful_API.uplinkGroupID;

                                string deviceID = dock_Restful_API.id;

                                if (dock is not null)
                                {
                                    try
                                    {
                                        SmartDockSDK.Instance?.DockNaviSite?.StartRemoveDevicesAsync(new Dock[] { dock });
                                    }
                                    catch { }
                                }

                                try
                                {
                                    DocksService.Docks1?.content?.RemoveAll((ZallaTia.Models.Dock_Restful_API item) => item.bleMeshProfile.uuid == dock!.UUID);
                                }
                                catch { }

                                try
                                {
                                    SitemqttcertsService.Sitemqttcertses.RemoveEntityID(deviceID);
                                }
                                catch { }

                                try
                                {
                                    MqttinfoService.Mqttinfo1?.content?.RemoveAll((ZallaTia.Models.Mqtt_Information dock) => dock.cmdEndpoint.Contains(upgroupID));
                                }
                                catch { }


                                try
                                {
                                    DockconfsService.Dockconfses?.content?.RemoveAll((ZallaTia.Models.Dockconf dock) => dock.dockID == deviceID);
                                }
                                catch { }

                            }
                            catch { }
                        }, null);
                    }
                }
                else if (topic.EndsWith("/dt/dockportsense"))
                {
                    // When PortSenseEnable is off, the message is dropped, not forwarded.
                    if (RestfulAPI_SimDatabase.SimulationDatabase.PortSenseEnable)
                    {
                        _mainThreadContext!.Post(async _ =>
                        {
                            try
                            {
                                IList<Dock> docks = SmartDockSDK.Instance.DockNaviSite.Docks;

                                Dock? dock = docks.FirstOrDefault(dock => dock.UplinkGroupID is not null && topic.Contains(dock.UplinkGroupID));

                                if (dock is not null)
                                {
                                    await dock.UpdateData_WifiAPAsync(payload);
                                }
                            }
                            catch { }

                        }, null);
                    }
                }
                else if (topic == $"{RestfulAPI_SimDatabase.SimulationDatabase.MQTTTopicRoot}/dt/OSDACK")
                {
                    // Handle OSD ACK received from device
                    try
                    {
                        var osdAck = JsonConvert.DeserializeObject<OSD_MQTT_ASK>(payload);
                        if (osdAck != null)
                        {
                            // Subscribers run synchronously while _semaphoreMQTT is held. A
                            // subscriber that calls LockMQTTInterceptingAsync would wait on
                            // itself.
                            OnOSDACKReceived?.Invoke(osdAck);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Error parsing OSD ACK: " + ex.Message);
                    }
                }
                else if (topic == $"{RestfulAPI_SimDatabase.SimulationDatabase.MQTTTopicRoot}/dt/OSDTask")
                {
                    // Handle OSD Task result received from device
                    try
                    {
                        var osdTask = JsonConvert.DeserializeObject<OSD_MQTT_Task>(payload);
                        if (osdTask != null)
                        {
                            OnOSDTaskResultReceived?.Invoke(osdTask);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Error parsing OSD Task: " + ex.Message);
                    }
                }
                else
                {
                    // 僅轉發允許的話題到 SDK
                    if (RecieveEventSDKHandler is not null)
                    {
                        // Runs while _semaphoreMQTT is held, so forwarded messages reach
                        // subscribers one at a time and in arrival order.
                        RecieveEventSDKHandler?.Invoke(e.ApplicationMessage.Topic, payload);
                    }

                }
            }
            catch (Exception ex)
            {

                // Parse and handling errors are only logged at debug level with the topic. The
                // finally still releases the semaphore.
                Serilog.Log.Debug($"{ex.Message}, {e.ApplicationMessage.Topic}");
            }
            finally
            {
                _semaphoreMQTT.Release();
            }
        }

        /// <summary>
        /// Takes the same semaphore that serialises interception and client-list updates. Until
        /// UnLockMQTTInterceptingAsync is called, publishes and connect/disconnect bookkeeping
        /// wait. Pair each call with exactly one unlock.
        /// </summary>
        public static async Task LockMQTTInterceptingAsync()
        {
            await _semaphoreMQTT.WaitAsync();
        }

        /// <summary>
        /// A release beyond the semaphore's maximum of 1 throws SemaphoreFullException, which is
        /// swallowed here.
        /// </summary>
        public static async Task UnLockMQTTInterceptingAsync()
        {
            try
            {
                _semaphoreMQTT.Release();
            }
            catch { }
        }

        public delegate void RecieveEventHandler(string topic, string payload);

        public static event Server_Simple_Samples.RecieveEventHandler? RecieveEventSDKHandler;

        public delegate void RecieveVersionEventHandler(string topic, string payload, string modelName);

        public static event Server_Simple_Samples.RecieveVersionEventHandler? RecieveVersionEventHandler1;

        public delegate void DevicePageEventHandler(int dockCount);

        public static event Server_Simple_Samples.DevicePageEventHandler? DevicePageEventHandler1;

        /// <summary>
        /// Sets one dock's MQTT status from MQTT_Client_List. If the ID is present,
        /// UpdateData_MQTTOnlyStatusAsync(false) is called; if absent, status true is set with the
        /// offline word. Only one refresh runs at a time, and tcs holds the semaphore until the
        /// posted update finishes. An empty client ID, or a client with no dock, changes nothing.
        /// </summary>
        private static async Task RefreshADockMQTTStatusAsync(string clientID, bool refreshInUseCount)
        {
            await _semaphoreRefreshStatus.WaitAsync();

            try
            {
                if (string.IsNullOrEmpty(clientID))
                {
                    return;
                }

                var tcs = new TaskCompletionSource<bool>();

                _mainThreadContext!.Post(async _ =>
                {
                    try
                    {
                        Dock? dock = SmartDockSDK.Instance.DockNaviSite.Docks.FirstOrDefault(_item => _item.MQTTClientID == clientID);

                        if (dock is null)
                        {
                            return;
                        }

                        if (string.IsNullOrEmpty(dock.MQTTClientID))
                        {
                            return;
                        }

                        if (MQTT_Client_List.Contains(dock.MQTTClientID))
                        {
                            await dock.UpdateData_MQTTOnlyStatusAsync(false);
                        }
                        else
                        {
                            await dock.UpdateData_MQTTStatusAndWordAsync(true, LanguageManagerShared.Site_Offline);
                        }
                        if (refreshInUseCount)
                        {
                            DebounceForRefreshInUseCount();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally { tcs.SetResult(true); }
                }, null);

                await tcs.Task;
            }
            catch
            {
            }
            finally
            {
                _ = (DateTime.Now - DateTime1).TotalMilliseconds;

                DateTime1 = DateTime.Now;

                _semaphoreRefreshStatus.Release();
            }
        }

        private static async Task Set_DockStatus_To_DockAsync(Dock dock, DockStatusMQTT dockStatusJson, bool status, string clientID)
        {
            // Reads only the first entry of Data; further entries are ignored. Callers must pass
            // at least one entry, since this initializer reads Data[0] before any check. Link 0
            // means linked, and PwrButEn 0 means the button is enabled. Power is on while bit 2
            // (value 4) of PwrSt is clear; e.g. PwrSt 5 has that bit set, so isPowerOn is false.
            DockStatusData dockStatusData = new DockStatusData
            {
                id = dock.Id,
                dockID = dock.Id,

                // 使用 JsonDock 映射屬性
                isLinkedToHost = dockStatusJson.Data[0]?.Dock.Link == 0,
                isPowerOn = (dockStatusJson.Data[0]?.Dock.PwrSt & 4) == 0,
                isOnline = true,
                isPwrBtnEnabled = dockStatusJson.Data[0]?.Dock.PwrButEn == 0,
                dps = [],
                usbs = [],
                hdmis = [],
                ethernets = [],
                audios = [],
            };

            if (dockStatusJson.Data is not null && dockStatusJson.Data.Count != 0)
            {
                int usbaNum = 0;
                int usbcNum = 0;

                if (dockStatusJson.Data[0].Usbas is not null)
                {
                    usbaNum = dockStatusJson.Data[0].Usbas.Count;
                }

                if (dockStatusJson.Data[0].Usbcs is not null)
                {
                    usbcNum = dockStatusJson.Data[0].Usbcs.Count;
                }

                // One array holds both port kinds: USB-A first, then USB-C, with the index
                // continuing. Example: 2 A ports and 3 C ports give indices 0-1 type "A" and 2-4
                // type "C".
                dockStatusData.usbs = new DockStatusData.DockPortData[usbaNum + usbcNum];

                if (usbaNum != 0)
                {
                    for (int i = 0; i < usbaNum; i++)
                    {
                        // Each port value is a bit field: bit 0 connected, bit 1 data
                        // transferring, bit 2 enabled, bit 3 overcurrent, bit 4 bad. Example:
                        // 0b00101 (5) is connected and enabled. HDMI, Ethernet, audio and DP below
                        // use the same layout.
                        dockStatusData.usbs[i].index = i;
                        dockStatusData.usbs[i].isConnected = (dockStatusJson.Data[0].Usbas[i] & 0b001) != 0;
                        dockStatusData.usbs[i].isDataTransferring = (dockStatusJson.Data[0].Usbas[i] & 0b010) != 0;
                        dockStatusData.usbs[i].isEnabled = (dockStatusJson.Data[0].Usbas[i] & 0b100) != 0;
                        dockStatusData.usbs[i].isOvercurrent = (dockStatusJson.Data[0].Usbas[i] & 0b1000) != 0;
                        dockStatusData.usbs[i].isBad = (dockStatusJson.Data[0].Usbas[i] & 0b10000) != 0;
                        dockStatusData.usbs[i].type = "A";
                    }
                }

                if (usbcNum != 0)
                {
                    // usbcI walks Usbcs from 0 while i continues after the A ports.
                    int usbcI = 0;

                    for (int i = usbaNum; i < dockStatusData.usbs.Length; i++)
                    {
                        dockStatusData.usbs[i].index = i;

                        // 使用 JsonP 屬性

                        dockStatusData.usbs[i].isConnected = (dockStatusJson.Data[0].Usbcs[usbcI].St & 0b001) != 0;
                        dockStatusData.usbs[i].isDataTransferring = (dockStatusJson.Data[0].Usbcs[usbcI].St & 0b010) != 0;
                        dockStatusData.usbs[i].isEnabled = (dockStatusJson.Data[0].Usbcs[usbcI].St & 0b100) != 0;
                        dockStatusData.usbs[i].isOvercurrent = (dockStatusJson.Data[0].Usbcs[usbcI].St & 0b1000) != 0;
                        dockStatusData.usbs[i].isBad = (dockStatusJson.Data[0].Usbcs[usbcI].St & 0b10000) != 0;
                        dockStatusData.usbs[i].type = "C";
                        usbcI++;
                    }
                }

                if (dockStatusJson.Data[0].Hdmis is not null && dockStatusJson.Data[0].Hdmis.Count != 0)
                {
                    dockStatusData.hdmis = new DockStatusData.DockPortData[dockStatusJson.Data[0].Hdmis.Count];
                    for (int i = 0; i < dockStatusJson.Data[0].Hdmis.Count; i++)
                    {
                        dockStatusData.hdmis[i].index = i;

                        // 使用 JsonP 屬性
                        dockStatusData.hdmis[i].isConnected = (dockStatusJson.Data[0].Hdmis[i].St & 0b001) != 0;
                        dockStatusData.hdmis[i].isDataTransferring = (dockStatusJson.Data[0].Hdmis[i].St & 0b010) != 0;
                        dockStatusData.hdmis[i].isEnabled = (dockStatusJson.Data[0].Hdmis[i].St & 0b100) != 0;
                        dockStatusData.hdmis[i].isOvercurrent = (dockStatusJson.Data[0].Hdmis[i].St & 0b1000) != 0;
                        dockStatusData.hdmis[i].isBad = (dockStatusJson.Data[0].Hdmis[i].St & 0b10000) != 0;
                        dockStatusData.hdmis[i].type = "";
                    }
                }

                if (dockStatusJson.Data[0].Eths is not null && dockStatusJson.Data[0].Eths.Count != 0)
                {
                    dockStatusData.ethernets = new DockStatusData.DockPortData[dockStatusJson.Data[0].Eths.Count];
                    for (int i = 0; i < dockStatusJson.Data[0].Eths.Count; i++)
                    {
                        dockStatusData.ethernets[i].index = i;

                        // 使用 JsonP 屬性
                        dockStatusData.ethernets[i].isConnected = (dockStatusJson.Data[0].Eths[i] & 0b001) != 0;
                        dockStatusData.ethernets[i].isDataTransferring = (dockStatusJson.Data[0].Eths[i] & 0b010) != 0;
                        dockStatusData.ethernets[i].isEnabled = (dockStatusJson.Data[0].Eths[i] & 0b100) != 0;
                        dockStatusData.ethernets[i].isOvercurrent = (dockStatusJson.Data[0].Eths[i] & 0b1000) != 0;
                        dockStatusData.ethernets[i].isBad = (dockStatusJson.Data[0].Eths[i] & 0b10000) != 0;
                        dockStatusData.ethernets[i].type = ""; //default : nothing

                        // EthsStatus is optional and may be shorter than Eths. A value of 1 gives
                        // Timeout and 2 gives CertFail; any other value or a missing entry leaves
                        // type empty.
                        if (dockStatusJson.Data[0].EthsStatus is not null && i < dockStatusJson.Data[0].EthsStatus.Count)
                        {
                            if (dockStatusJson.Data[0].EthsStatus[i] == 1)
                            {
                                dockStatusData.ethernets[i].type = EthernetFailType.Timeout.ToString();
                            }
                            else if (dockStatusJson.Data[0].EthsStatus[i] == 2)
                            {
                                dockStatusData.ethernets[i].type = EthernetFailType.CertFail.ToString();
                            }
                        }
                    }
                }

                if (dockStatusJson.Data[0].Audios is not null && dockStatusJson.Data[0].Audios.Count != 0)
                {
                    dockStatusData.audios = new DockStatusData.DockPortData[dockStatusJson.Data[0].Audios.Count];
                    for (int i = 0; i < dockStatusJson.Data[0].Audios.Count; i++)
                    {
                        dockStatusData.audios[i].index = i;

                        // 使用 JsonP 屬性
                        dockStatusData.audios[i].isConnected = (dockStatusJson.Data[0].Audios[i] & 0b001) != 0;
                        dockStatusData.audios[i].isDataTransferring = (dockStatusJson.Data[0].Audios[i] & 0b010) != 0;
                        dockStatusData.audios[i].isEnabled = (dockStatusJson.Data[0].Audios[i] & 0b100) != 0;
                        dockStatusData.audios[i].isOvercurrent = (dockStatusJson.Data[0].Audios[i] & 0b1000) != 0;
                        dockStatusData.audios[i].isBad = (dockStatusJson.Data[0].Audios[i] & 0b10000) != 0;
                        dockStatusData.audios[i].type = "";
                    }
                }

                if (dockStatusJson.Data[0].Dps is not null && dockStatusJson.Data[0].Dps.Count != 0)
                {
                    dockStatusData.dps = new DockStatusData.DockPortData[dockStatusJson.Data[0].Dps.Count];
                    for (int i = 0; i < dockStatusJson.Data[0].Dps.Count; i++)
                    {
                        dockStatusData.dps[i].index = i;

                        // 使用 JsonP 屬性
                        dockStatusData.dps[i].isConnected = (dockStatusJson.Data[0].Dps[i].St & 0b001) != 0;
                        dockStatusData.dps[i].isDataTransferring = (dockStatusJson.Data[0].Dps[i].St & 0b010) != 0;
                        dockStatusData.dps[i].isEnabled = (dockStatusJson.Data[0].Dps[i].St & 0b100) != 0;
                        dockStatusData.dps[i].isOvercurrent = (dockStatusJson.Data[0].Dps[i].St & 0b1000) != 0;
                        dockStatusData.dps[i].isBad = (dockStatusJson.Data[0].Dps[i].St & 0b10000) != 0;
                        dockStatusData.dps[i].type = "";
                    }
                }

                // Logged when the publishing client ID differs from the dock's current
                // MQTTClientID. The check runs before UpdateData2Async is handed clientID.
                if (!string.IsNullOrEmpty(clientID) && dock.MQTTClientID != clientID)
                {
                    DiagnosticLog.Write(clientID, "MQTT Client ID Mapping", dock.IPAddress ?? "", $"Name={dock.Name}, SerialNo={dock.SerialNo}, Model={dock.ModelName}, UUID={dock.UUID}");
                }

                await dock.UpdateData2Async(dockStatusData, status, clientID);
            }
        }

        /// <summary>
        /// Drops every 'v'/'V', lowercases, then compares. Equal strings match. Otherwise both
        /// sides need the same number of dot-separated parts, and each part must parse to the same
        /// Int16. Example: "V1.02.3" matches "1.2.3", but "1.2" does not match "1.2.0". A part like
        /// "2a" or "40000" makes the parse throw, which gives false. Null or empty on either side
        /// is false.
        /// </summary>
        private static bool Is_The_Same_FW_Version(string fW1, string fW2)
        {
            try
            {
                if (string.IsNullOrEmpty(fW1) || string.IsNullOrEmpty(fW2))
                {
                    return false;
                }

                fW1 = fW1.Replace("v", "").Replace("V", "").ToLower();
                fW2 = fW2.Replace("v", "").Replace("V", "").ToLower();

                if (fW1.ToLower() == fW2.ToLower())
                {
                    return true;
                }

                string[] version1 = fW1.Split('.');
                string[] version2 = fW2.Split('.');

                if (version1.Length != version2.Length)
                {
                    return false;
                }

                for (int i = 0; i < version1.Length; i++)
                {
                    if (Convert.ToInt16(version1[i]) != Convert.ToInt16(version2[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Debounces by 100 ms. Each call cancels the pending one, so a burst raises
        /// RecieveVersionEventHandler1 once, with the last call's topic, payload and model.
        /// Example: calls at 0, 40 and 80 ms give one invoke near 180 ms. Only called from work
        /// posted to _mainThreadContext.
        /// </summary>
        private static async void DebounceForRecieveVersionEvent(string topic, string payload, string model)
        {
            CtsForRecieveVersionEvent?.Cancel();
            CtsForRecieveVersionEvent = new CancellationTokenSource();
            var token = CtsForRecieveVersionEvent.Token;

            try
            {
                await Task.Delay(100, token);
                RecieveVersionEventHandler1?.Invoke(topic, payload, model);
            }
            catch (TaskCanceledException)
            {

            }

        }

        /// <summary>
        /// Trailing-edge debounce with a floor. Each call cancels the pending one, so the surviving
        /// call refreshes 100 ms after the last call in a burst. A cancelled call still refreshes
        /// at once if the previous refresh is at least 100 ms old. Example: with calls every 50 ms,
        /// a refresh still happens about every 100 ms instead of never. After a delayed refresh,
        /// lastRefreshTime has just been set, so the check below does not repeat it.
        /// </summary>
        private static async void DebounceForRefreshInUseCount()
        {
            ForRefreshInUseCount?.Cancel();
            ForRefreshInUseCount = new CancellationTokenSource();
            var token = ForRefreshInUseCount.Token;

            try
            {
                await Task.Delay(100, token);
                Refresh_In_Use_Count();
                lastRefreshTime = DateTime.Now;
            }
            catch (TaskCanceledException)
            {

            }

            if ((DateTime.Now - lastRefreshTime).TotalMilliseconds >= 100)
            {
                Refresh_In_Use_Count();
                lastRefreshTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Counts docks that are InUse and whose MQTTStatus is false, which is the value given
        /// while their client ID is in MQTT_Client_List.
        /// </summary>
        private static void Refresh_In_Use_Count()
        {
            int count = SmartDockSDK.Instance.DockNaviSite.Docks.Count(d =>
                                            d?.Status?.State == StatusState.InUse &&
                                            (!d.MQTTStatus).Value);

            DevicePageEventHandler1?.Invoke(count);
        }

        /// <summary>
        /// Keys are always the bare property name. The prefix only carries the name down to the
        /// value, so {"a":{"MCU":"1.2"}} yields MCU=1.2, and a later property with the same name
        /// overwrites an earlier one. JArray tokens match neither branch and add nothing.
        /// </summary>
        private static void FlattenJson(JToken token, Dictionary<string, string> result, string prefix = "")
        {
            if (token is JObject jObject)
            {
                foreach (var property in jObject.Properties())
                {
                    string name = string.IsNullOrEmpty(prefix) ? property.Name : $"{property.Name}";

                    FlattenJson(property.Value, result, name);
                }
            }
            else if (token is JValue jValue)
            {
                result[prefix] = jValue.ToString();
            }
        }

        /// <summary>
        /// Message from the last failed restart; it is never cleared.
        /// </summary>
        public static string RestartErrorMessage = "";

        // OSD MQTT ACK/Task 事件
        public static event System.Action<OSD_MQTT_ASK>? OnOSDACKReceived;

        public static event System.Action<OSD_MQTT_Task>? OnOSDTaskResultReceived;
    }
}
