using Newtonsoft.Json;
using Realms;
using RestfulAPI_SimDatabase.ProtSense;
using SmartDockShared.Http;
using SmartDockShared.Http.Response;
using SmartDockShared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using RestfulAPI_Server.Web.Services;

namespace SmartDockShared.Models
{
    public partial class Dock : RealmObject
    {
        #region Property Functions

        /// <summary>
        /// Starts the dock's error-log report again from its first entry, so the next read renders
        /// the whole log. The dock has no OID for a log level, so debugPlus changes nothing on it.
        /// Returns false when the dock does not take the write.
        /// </summary>
        public async Task<bool> RestartReportToRender(bool debugPlus)
        {
            if (!System.Net.IPAddress.TryParse(IPAddress, out var address))
                return false;
            return await Snmp.SnmpManager.SetDeviceDataAsync(address, Snmp.DeviceOID.GetLogIndex, new Lextm.SharpSnmpLib.OctetString("0"));
        }

        /// <summary>
        /// Delete Dock from <see cref="Realm"/> instance.
        /// </summary>
        internal async Task DeleteAsync()
        {
            // Returns silently for a dock that has already been removed.
            if (!IsValid)
            {
                return;
            }
            await Realm.WriteAsync(() =>
            {
                // Checked again inside the transaction, because the dock may be removed between
                // the first check and the write, and writing to a removed object throws.
                if (!IsValid)
                {
                    return;
                }
                Realm.Remove(this);
            });
        }

        /// <summary>
        /// Removes every Dock in this Realm, not only this one. This dock must still be valid for
        /// the call to do anything.
        /// </summary>
        public async Task DeleteAllAsync()
        {
            if (!IsValid)
            {
                return;
            }
            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Realm.RemoveAll<Models.Dock>();
            });
        }

        /// <summary>
        /// Update Dock data in <see cref="Realm"/> instance.
        /// </summary>
        /// <param name="data">The new data of Dock.</param>
        /// <returns></returns>
        internal async Task UpdateDataAsync(DockData data)
        {
            // Skips the write when the compared fields already match. MAC address, serial number,
            // the MAC list and firmwarelets are not compared, so a change in those alone is not
            // stored. Because this method stores an empty LastStatusId, the shortcut after one of
            // its writes needs an incoming lastDockStatusID that is also empty.
            if (!IsValid)
            {
                return;
            }

            // Check valid.
            if (Name == data.name &&
                ModelName == data.model &&
                UUID == data.bleMeshProfile.uuid &&
                CertId == data.siteMqttCertID &&
                WifiAP == data.wifiAP &&
                LastStatusId == data.lastDockStatusID &&
                Coordinates.SequenceEqual(data.loc.coordinates) &&
                FirmwareVersion == data.firmware.version)
            {
                return;
            }

            // The whole update is one transaction, so readers never see a dock with half of its
            // fields replaced.
            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Name = data.name;
                ModelName = data.model;
                UUID = data.bleMeshProfile.uuid;
                MACAddress = data.mac;
                SerialNo = data.serialNo;
                CertId = data.siteMqttCertID;
                WifiAP = data.wifiAP;
                // This also changes the caller's DockData, which holds an empty lastDockStatusID
                // after this call.
                data.lastDockStatusID = ""; // Reset "lastDockStatusID", so client can be notified.
                LastStatusId = data.lastDockStatusID;
                FirmwareVersion = data.firmware.version;

                // Cleared and rebuilt rather than merged, so entries absent from the new data are
                // dropped. A null macs list leaves the dock with no MAC entries.
                MACAddresses.Clear();
                if (data.macs != null)
                {
                    foreach (DockMACData mac in data.macs)
                    {
                        DockMAC item = new DockMAC(mac);
                        MACAddresses.Add(item);
                    }
                }

                Coordinates.Clear();
                // data.loc.coordinates is enumerated without a null check and must not be null.
                foreach (double d in data.loc.coordinates)
                {
                    Coordinates.Add(d);
                }

                // A null firmlets list leaves the dock with no firmwarelets.
                // CurrentFirmwareVersion then matches only a site firmware that has no parts.
                Firmwarelets.Clear();
                if (data.firmwareQueried.firmlets != null)
                {
                    foreach (FirmwareLetData letData in data.firmwareQueried.firmlets)
                    {
                        Firmwarelet letItem = new Firmwarelet(letData);
                        Firmwarelets.Add(letItem);
                    }
                }
            });
        }

        /// <summary>
        /// Update Dock Bind data in <see cref="Realm"/> instance.
        /// </summary>
        /// <param name="data">The new data of Dock.</param>
        /// <returns></returns>
        internal async Task UpdateBindDataAsync(DockData data, string iP,long tick, string uplinkID, string siteID, string img)
        {
            // Copies the same fields as UpdateDataAsync, but always writes, with no unchanged-data
            // shortcut. It adds the bind details and resets Status to an offline placeholder.
            if (!IsValid)
            {
                return;
            }

            // Placeholder status: linked to host, powered, offline, power button enabled, and one
            // enabled port of each kind. It is built before the write, so the transaction only
            // assigns it.
            DockStatusData dockStatusMQTT = new DockStatusData
            {
                id = Id,
                dockID = Id,
                isLinkedToHost = true,
                isPowerOn = true,
                isOnline = false,
                isPwrBtnEnabled = true,
                dps = new DockStatusData.DockPortData[1],
                usbs = new DockStatusData.DockPortData[1],
                hdmis = new DockStatusData.DockPortData[1],
                ethernets = new DockStatusData.DockPortData[1],
                audios = new DockStatusData.DockPortData[1],
            };
            dockStatusMQTT.dps[0].isEnabled = true;
            dockStatusMQTT.usbs[0].isEnabled = true;
            dockStatusMQTT.hdmis[0].isEnabled = true;
            dockStatusMQTT.ethernets[0].isEnabled = true;
            dockStatusMQTT.audios[0].isEnabled = true;

            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Name = data.name;
                ModelName = data.model;
                UUID = data.bleMeshProfile.uuid;
                MACAddress = data.mac;
                SerialNo = data.serialNo;
                CertId = data.siteMqttCertID;
                WifiAP = data.wifiAP;
                data.lastDockStatusID = ""; // Reset "lastDockStatusID", so client can be notified.
                LastStatusId = data.lastDockStatusID;
                FirmwareVersion = data.firmware.version;

                MACAddresses.Clear();
                if (data.macs != null)
                {
                    foreach (DockMACData mac in data.macs)
                    {
                        DockMAC item = new DockMAC(mac);
                        MACAddresses.Add(item);
                    }
                }

                Coordinates.Clear();
                foreach (double d in data.loc.coordinates)
                {
                    Coordinates.Add(d);
                }

                Firmwarelets.Clear();
                if (data.firmwareQueried.firmlets != null)
                {
                    foreach (FirmwareLetData letData in data.firmwareQueried.firmlets)
                    {
                        Firmwarelet letItem = new Firmwarelet(letData);
                        Firmwarelets.Add(letItem);
                    }
                }

                IPAddress = iP;
                ProvisionTime = tick;
                UplinkGroupID = uplinkID;
                SiteID = siteID;                
                Img_Btn_View_IMG = img;
                // Replaces any earlier Status, so port states from before binding are discarded.
                Status = new DockStatus(dockStatusMQTT);
            });
        }

        public async Task UpdateData_CertIdAsync(string certId)
        {
            await Realm.WriteAsync(() =>
            {
                CertId = certId;
            });
        }
        public async Task UpdateData2_CertIdAsync(IList<Dock> docks)
        {
            await Realm.WriteAsync(() =>
            {
                foreach (Dock dock in docks)
                {
                    dock.CertId = dock.CertId;
                }
            });
        }
        public async Task UpdateData_WifiAPAsync(string wifiAP)
        {
            await Realm.WriteAsync(() =>
            {
                WifiAP = wifiAP;
            });
        }
        /// <summary>
        /// Writes FirmwareVersion only. Firmwarelets are left as they are.
        /// </summary>
        public async Task UpdateData_FwletsAsync(string _ver)
        {
            await Realm.WriteAsync(() =>
            {
                FirmwareVersion = _ver;
            });
        }

        public async Task UpdateData_UplinkGroupIDAsync(string uplinkID)
        {
            await Realm.WriteAsync(() =>
            {
                UplinkGroupID = uplinkID;
            });
        }

        public async Task UpdateData_SiteIDAsync(string siteID)
        {
            await Realm.WriteAsync(() =>
            {
                SiteID = siteID;
            });
        }        

        /// <summary>
        /// The flag has the same meaning as MQTTStatus: true marks the dock offline and passes
        /// false to Online_Set.
        /// </summary>
        public async Task UpdateData_MQTTOnlyStatusAsync(bool mQTTOffline)
        {
            await Realm.WriteAsync(() =>
            {
                MQTTStatus = mQTTOffline;
                this.Status?.Online_Set(!mQTTOffline);
                // HasBeenConnect is only ever set here, never cleared. False leaves it unchanged.
                this.HasBeenConnect |= mQTTOffline;
            });
        }

        /// <summary>
        /// When the flag is true, Status is replaced by the same offline placeholder used at
        /// binding. When false, Status is kept. The UI text is written in both cases.
        /// </summary>
        public async Task UpdateData_MQTTStatusAndWordAsync(bool mQTTOffline, string offlineWord)
        {
            await Realm.WriteAsync(() =>
            {
                MQTTStatus = mQTTOffline;
                this.HasBeenConnect |= mQTTOffline;
                if (mQTTOffline == true)
                {
                    DockStatusData dockStatusMQTT = default;

                    dockStatusMQTT = new DockStatusData
                    {
                        id = Id,
                        dockID = Id,
                        isLinkedToHost = true,
                        isPowerOn = true,
                        isOnline = false,
                        isPwrBtnEnabled = true,
                        dps = new DockStatusData.DockPortData[1],
                        usbs = new DockStatusData.DockPortData[1],
                        hdmis = new DockStatusData.DockPortData[1],
                        ethernets = new DockStatusData.DockPortData[1],
                        audios = new DockStatusData.DockPortData[1],
                    };
                    dockStatusMQTT.dps[0].isEnabled = true;
                    dockStatusMQTT.usbs[0].isEnabled = true;
                    dockStatusMQTT.hdmis[0].isEnabled = true;
                    dockStatusMQTT.ethernets[0].isEnabled = true;
                    dockStatusMQTT.audios[0].isEnabled = true;

                    Status = new DockStatus(dockStatusMQTT);
                }

                ConnectStatusUI = offlineWord;
            });
        }
        /// <summary>
        /// Also records the broker client ID. As elsewhere, status true means offline.
        /// </summary>
        public async Task UpdateData_MQTTStatusAsync(bool status, string clientID)
        {
            await Realm.WriteAsync(() =>
            {
                MQTTStatus = status;
                MQTTClientID = clientID;
                this.Status?.Online_Set(!status);
                this.HasBeenConnect |= status;
            });
        }

        /// <summary>
        /// Resets Status to the offline placeholder. MQTTStatus and ConnectStatusUI are not
        /// touched.
        /// </summary>
        public async Task InitialMQTTStatusAsync()
        {
            if (!IsValid)
            {
                return;
            }

            DockStatusData dockStatusMQTT = new DockStatusData
            {
                id = Id,
                dockID = Id,
                isLinkedToHost = true,
                isPowerOn = true,
                isOnline = false,
                isPwrBtnEnabled = true,
                dps = new DockStatusData.DockPortData[1],
                usbs = new DockStatusData.DockPortData[1],
                hdmis = new DockStatusData.DockPortData[1],
                ethernets = new DockStatusData.DockPortData[1],
                audios = new DockStatusData.DockPortData[1],
            };
            dockStatusMQTT.dps[0].isEnabled = true;
            dockStatusMQTT.usbs[0].isEnabled = true;
            dockStatusMQTT.hdmis[0].isEnabled = true;
            dockStatusMQTT.ethernets[0].isEnabled = true;
            dockStatusMQTT.audios[0].isEnabled = true;

            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Status = new DockStatus(dockStatusMQTT);
            });
        }

        public async Task UpdateData_ConnectStatusUIAsync(string status)
        {
            await Realm.WriteAsync(() =>
            {
                ConnectStatusUI = status;
            });
        }
        /// <summary>
        /// All docks change in one transaction, so either every dock gets the new text or none
        /// does. The docks must be managed by this dock's Realm, since only its transaction is
        /// open.
        /// </summary>
        public async Task UpdateData_ConnectStatusUIAsync(IEnumerable<Dock> docks, string status)
        {
            await Realm.WriteAsync(() =>
            {
                foreach (var dock in docks)
                {
                    dock.ConnectStatusUI = status;
                }
            });
        }

        public async Task UpdateData_CustomUpgradeStatusAsync(string status)
        {
            await Realm.WriteAsync(() =>
            {
                CustomUpgradeStatus = status;
            });
        }

        public async Task UpdateData_ProvisionTimeAsync(long tick)
        {
            await Realm.WriteAsync(() =>
            {
                ProvisionTime = tick;
            });
        }

        public async Task UpdateData_RetryTimeAsync(int retryTimes)
        {
            await Realm.WriteAsync(() =>
            {
                RetryProvisionTimes = retryTimes;
            });
        }

        public async Task UpdateData_BeSelectedToDeleteAsync(bool status)
        {
            await Realm.WriteAsync(() =>
            {
                BeSelectedToDelete = status;
            });
        }
        /// <summary>
        /// One transaction for all docks. The docks must be managed by this dock's Realm.
        /// </summary>
        public async Task UpdateData_BeSelectedToDeleteAsync(IEnumerable<Dock> docks, bool status)
        {
            await Realm.WriteAsync(() =>
            {
                foreach (Dock dock in docks)
                {
                    dock.BeSelectedToDelete = status;
                }
            });
        }        
                
        /// <summary>
        /// Marks each dock offline (MQTTStatus true), sets HasBeenConnect, shows the localized
        /// offline text and clears its delete selection. All of this happens in one transaction.
        /// </summary>
        public async Task UpdateData_AllOfflineandUnselectedAsync(IEnumerable<Dock> docks)
        {
            await Realm.WriteAsync(() =>
            {
                foreach (Dock dock in docks)
                {
                    dock.MQTTStatus = true;
                    dock.Status?.Online_Set(false);
                    dock.HasBeenConnect = true;
                    dock.ConnectStatusUI = LanguageManagerShared.Site_Offline;
                    dock.BeSelectedToDelete = false;
                }
            });
        }

        public async Task UpdateData_IPAddressAsync(string iP)
        {
            await Realm.WriteAsync(() =>
            {
                IPAddress = iP;
            });
        }
        public async Task UpdateData_Btn_View_IMG(string img)
        {
            await Realm.WriteAsync(() =>
            {
                Img_Btn_View_IMG = img;
            });
        }

        /// <summary>
        /// A missing group, or one with a blank Id, is swapped for a new Group before naming. In
        /// that case only the name survives, and any other data of the old group is dropped.
        /// </summary>
        public async Task UpdateData_GroupNameAsync(string groupName)
        {
            await Realm.WriteAsync(() =>
            {
                if (Group == null)
                {
                    Group = new Models.Group();
                }
                if (String.IsNullOrWhiteSpace(Group.Id))
                {
                    Group = new Models.Group();
                }                
                Group.Name = groupName;
            });
        }

        /// <summary>
        /// A null argument keeps the stored value, while an empty string overwrites it. This also
        /// marks the dock online by setting MQTTStatus to false.
        /// </summary>
        public async Task UpdateData_FWMainVer2Async(string fwVer, string verName, string mCU_FWVersion, string display_FWVersion, string pD_FWVersion, string uSBHub1_FWVersion, string uSBHub2_FWVersion, string uSBHub3_FWVersion)
        {
            await Realm.WriteAsync(() =>
            {
                if (fwVer != null)
                    this.FirmwareMainVer = fwVer;
                if (verName != null)
                    this.FirmwareVerName = verName;

                if (mCU_FWVersion != null)
                    this.MCU_FWVersion = mCU_FWVersion;
                if (display_FWVersion != null)
                    this.Display_FWVersion = display_FWVersion;
                if (pD_FWVersion != null)
                    this.PD_FWVersion = pD_FWVersion;
                if (uSBHub1_FWVersion != null)
                    this.USBHub1_FWVersion = uSBHub1_FWVersion;
                if (uSBHub2_FWVersion != null)
                    this.USBHub2_FWVersion = uSBHub2_FWVersion;
                if (uSBHub3_FWVersion != null)
                    this.USBHub3_FWVersion = uSBHub3_FWVersion;

                MQTTStatus = false;
            });
        }
        /// <summary>
        /// A null argument keeps the stored value. MQTTStatus is not touched here.
        /// </summary>
        public async Task UpdateData_FWMainVerAsync(string fwVer,string verName)
        {
            await Realm.WriteAsync(() =>
            {
                if (fwVer != null)
                    this.FirmwareMainVer = fwVer;
                if (verName!=null)
                    this.FirmwareVerName = verName;
            });
        }
        /// <summary>
        /// A null argument keeps the stored value. An empty string overwrites it.
        /// </summary>
        public async Task UpdateData_FWChipsVerAsync(string mCU_FWVersion, string display_FWVersion, string pD_FWVersion, string uSBHub1_FWVersion, string uSBHub2_FWVersion, string uSBHub3_FWVersion)
        {
            await Realm.WriteAsync(() =>
            {
                if (mCU_FWVersion != null)
                    this.MCU_FWVersion = mCU_FWVersion;
                if (display_FWVersion != null)
                    this.Display_FWVersion = display_FWVersion;
                if (pD_FWVersion != null)
                    this.PD_FWVersion = pD_FWVersion;
                if (uSBHub1_FWVersion != null)
                    this.USBHub1_FWVersion = uSBHub1_FWVersion;
                if (uSBHub2_FWVersion != null)
                    this.USBHub2_FWVersion = uSBHub2_FWVersion;
                if (uSBHub3_FWVersion != null)
                    this.USBHub3_FWVersion = uSBHub3_FWVersion;
            });
        }
        /// <summary>
        /// Update Dock data in <see cref="Realm"/> instance.
        /// </summary>
        /// <param name="data">The new data of Dock.</param>
        /// <returns></returns>
        public async Task UpdateData2Async(DockStatusData data, bool status, string clientID)
        {
            // Replaces Status with the report, then applies the connection flag to the new Status.
            // The flag therefore overrides the report's online state. Status true means offline.
            if (!IsValid)
            {
                return;
            }
            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Status = new DockStatus(data);
                MQTTStatus = status;
                MQTTClientID = clientID;
                this.Status?.Online_Set(!status);
                this.HasBeenConnect |= status;
            });
        }

        /// <summary>
        /// Update Dock status in <see cref="Realm"/> instance.
        /// </summary>
        /// <param name="data">The new status of Dock.</param>
        /// <returns></returns>
        public async Task UpdateDataAsync(DockStatusData data)
        {
            // Replaces the whole Status. No earlier port data is kept.
            if (!IsValid)
            {
                return;
            }
            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                {
                    return;
                }
                Status = new DockStatus(data);
            });
        }

        /// <summary>
        /// Fetch Dock data in <see cref="Realm"/> instance.
        /// </summary>
        /// <returns></returns>
        public async Task FetchDataAsync()
        {
            // The write may be skipped when the compared fields are unchanged; see
            // UpdateDataAsync.
            DockData data = await CloudRest.GetDock(Id);
            await UpdateDataAsync(data);
        }
        

        /// <summary>
        /// Get USBC Connected Data
        /// </summary>
        /// <returns></returns>
        public async Task<DashboardOutputData> GetDocksDashboardData(IList<Dock> docks, Dictionary<string, int> firmwareLatestVersion)
        {
            // Returns null for an invalid dock, and callers need to handle that. Each dock is
            // counted once in each chart, so each port chart sums to docks.Count.
            if (!IsValid)
            {
                return null;
            }

            DashboardOutputData ret_data = new DashboardOutputData();
            await Realm.WriteAsync(() =>
            {
                // These counters feed the arrays assembled after the loop; their slot order is
                // given there.
                int offlineDocks = 0;
                int powerOffDocks = 0;
                int notInUseDocks = 0;
                int inUseDocks = 0;

                int usbConnected = 0;
                int usbNotConnected = 0;
                int usbOffline = 0;
                int usbUncontrollable = 0;

                int displayConnected = 0;
                int displayNotConnected = 0;
                int displayOffline = 0;
                int displayUncontrollable = 0;

                int audioConnected = 0;
                int audioNotConnected = 0;
                int audioOffline = 0;
                int audioUncontrollable = 0;

                int ethernetConnected = 0;
                int ethernetNotConnected = 0;
                int ethernetOffline = 0;
                int ethernetUncontrollable = 0;

                int firmwareCurrent = 0;
                int firmwareOutdated = 0;
                int firmwareLatestUnknown = 0;

                List<Portsense_UI> listPortsense = new List<Portsense_UI>();

                foreach (Dock dock in docks)
                {
                    StatusState status = dock.Status?.GetStatusState() ?? StatusState.Offline;

                    // A state other than these four is left out of the power chart.
                    if (status == StatusState.Offline)
                    {
                        offlineDocks++;
                    }
                    else if (status == StatusState.PowerOff)
                    {
                        powerOffDocks++;
                    }
                    else if (status == StatusState.NotInUse)
                    {
                        notInUseDocks++;
                    }
                    else if (status == StatusState.InUse)
                    {
                        inUseDocks++;
                    }

                    #region Count Usb
                    // Port charts share one rule. A model that cannot be controlled goes to the
                    // last slot whatever its state. Otherwise: offline goes to the third slot;
                    // powered off or not in use counts as not connected; in use counts as
                    // connected only with at least one connected port of that type. For example,
                    // one uncontrollable dock, one offline dock and one in-use dock with a USB
                    // device give Values_USBStatus {1, 0, 1, 1}.
                    if (DeviceModelHelper.Is_Model_Can_Be_Control(dock.Model) == false)
                    {
                        usbUncontrollable++;
                    }
                    else if (status == StatusState.Offline)
                    {
                        usbOffline++;
                    }
                    else if (status == StatusState.PowerOff || status == StatusState.NotInUse)
                    {
                        usbNotConnected++;
                    }
                    else if (dock.Status != null && dock.Status.Ports.Where(p => p.PortType == PortType.Usb).Any(p => p.IsConnected))
                    {
                        usbConnected++;
                    }
                    else
                    {
                        usbNotConnected++;
                    }
                    #endregion

                    #region Count Display
                    // Same rule as the USB count, applied to display ports.
                    if (DeviceModelHelper.Is_Model_Can_Be_Control(dock.Model) == false)
                    {
                        displayUncontrollable++;
                    }
                    else if (status == StatusState.Offline)
                    {
                        displayOffline++;
                    }
                    else if (status == StatusState.PowerOff || status == StatusState.NotInUse)
                    {
                        displayNotConnected++;
                    }
                    else if (dock.Status != null && dock.Status.Ports.Where(p => p.PortType == PortType.Display).Any(p => p.IsConnected))
                    {
                        displayConnected++;
                    }
                    else
                    {
                        displayNotConnected++;
                    }
                    #endregion

                    #region Count Audio
                    // Same rule as the USB count, applied to audio ports.
                    if (DeviceModelHelper.Is_Model_Can_Be_Control(dock.Model) == false)
                    {
                        audioUncontrollable++;
                    }
                    else if (status == StatusState.Offline)
                    {
                        audioOffline++;
                    }
                    else if (status == StatusState.PowerOff || status == StatusState.NotInUse)
                    {
                        audioNotConnected++;
                    }
                    else if (dock.Status != null && dock.Status.Ports.Where(p => p.PortType == PortType.Audio).Any(p => p.IsConnected))
                    {
                        audioConnected++;
                    }
                    else
                    {
                        audioNotConnected++;
                    }
                    #endregion

                    #region Count Ethernet
                    // Same rule as the USB count, applied to Ethernet ports.
                    if (DeviceModelHelper.Is_Model_Can_Be_Control(dock.Model) == false)
                    {
                        ethernetUncontrollable++;
                    }
                    else if (status == StatusState.Offline)
                    {
                        ethernetOffline++;
                    }
                    else if (status == StatusState.PowerOff || status == StatusState.NotInUse)
                    {
                        ethernetNotConnected++;
                    }
                    else if (dock.Status != null && dock.Status.Ports.Where(p => p.PortType == PortType.Ethernet).Any(p => p.IsConnected))
                    {
                        ethernetConnected++;
                    }
                    else
                    {
                        ethernetNotConnected++;
                    }
                    #endregion

                    #region Count Firmware
                    // -1 marks an unknown latest version, whether the model name is missing from
                    // the map or the lookup throws.
                    int latestVersion = -1;
                    try {
                        if (firmwareLatestVersion.TryGetValue(DeviceModelHelper.Get_DeviceModelRealName(dock.Model), out var temp))
                        {
                            latestVersion = temp;
                        }
                        else
                        {
                            latestVersion = -1;
                        }
                    } catch (Exception ex){
                        latestVersion = -1;
                    }

                    int dockVersion = FirmwareurlsService.Get_VersionValue(dock.FirmwareMainVer);

                    // An unknown latest version goes to the third slot, and a negative dock
                    // version counts as outdated. Otherwise the values are compared: with latest
                    // 120, a dock at 118 is outdated and a dock at 120 or above is current.
                    if (latestVersion < 0)
                    {
                        firmwareLatestUnknown++;
                    }
                    else if (dockVersion < 0)
                    {
                        firmwareOutdated++;
                    }
                    else if (dockVersion >= latestVersion)
                    {
                        firmwareCurrent++;
                    }
                    else
                    {
                        firmwareOutdated++;
                    }
                    #endregion

                    #region Count USB Class & VendorName
                    // Only in-use docks add USB device rows. The device report is JSON held in
                    // WifiAP, and it is parsed only when it contains "portsense".
                    if (status == StatusState.InUse)
                    {
                        UsbDeviceStatus deviceStatus = null;

                        if(!string.IsNullOrWhiteSpace(dock.WifiAP) && !String.IsNullOrWhiteSpace(dock.WifiAP))
                        {
                            if (dock.WifiAP.Contains("portsense") == true)
                            {
                                try {
                                    deviceStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<UsbDeviceStatus>(dock.WifiAP);
                                }
                                catch(Exception e) {
                                    // All counters for this dock are already updated above, so a
                                    // parse failure only drops its USB rows.
                                    continue;
                                }
                                
                                if (deviceStatus != null)
                                {
                                    if (deviceStatus != null)
                                    {
                                        // Only the first Data entry is read. A vid of 0 marks a
                                        // port with no device and is skipped. VID and PID are
                                        // shown as four uppercase hex digits, e.g. 1133 becomes
                                        // "046D".
                                        foreach(UsbPortInfo usbaInfo in deviceStatus.Data[0].Usbas)
                                        {
                                            if(usbaInfo.portsense.vid != 0 )
                                            {
                                                Portsense_UI portsense_ui = new Portsense_UI();
                                                portsense_ui.Type = "USB";
                                                portsense_ui.VID = usbaInfo.portsense.vid.ToString("X4");
                                                portsense_ui.PID = usbaInfo.portsense.pid.ToString("X4");
                                                portsense_ui.CLS = UsbClassData.GetClassName(usbaInfo.portsense.cls);
                                                portsense_ui.MFG_PRD = usbaInfo.portsense.mfg + "; " + usbaInfo.portsense.prd;
                                                listPortsense.Add(portsense_ui);
                                            }
                                        }
                                        foreach (UsbTypeCInfo usbcInfo in deviceStatus.Data[0].Usbcs)
                                        {
                                            if (usbcInfo.portsense.vid != 0)
                                            {
                                                Portsense_UI portsense_ui = new Portsense_UI();
                                                portsense_ui.Type = "USB-C";
                                                portsense_ui.VID = usbcInfo.portsense.vid.ToString("X4");
                                                portsense_ui.PID = usbcInfo.portsense.pid.ToString("X4");
                                                portsense_ui.CLS = UsbClassData.GetClassName(usbcInfo.portsense.cls);
                                                portsense_ui.MFG_PRD = usbcInfo.portsense.mfg + "; " + usbcInfo.portsense.prd;
                                                listPortsense.Add(portsense_ui);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }

                // Slot orders: power is {in use, not in use, power off, offline}; each port chart
                // is {connected, not connected, offline, not controllable}; firmware is {current,
                // outdated, unknown latest}.
                ret_data.Values_PowerUseStatus = new float[] { inUseDocks, notInUseDocks, powerOffDocks, offlineDocks };
                ret_data.Values_USBStatus = new float[] { usbConnected, usbNotConnected, usbOffline, usbUncontrollable };
                ret_data.Values_DisplayStatus = new float[] { displayConnected, displayNotConnected, displayOffline, displayUncontrollable };
                ret_data.Values_AudioStatus = new float[] { audioConnected, audioNotConnected, audioOffline, audioUncontrollable };
                ret_data.Values_EthernetStatus = new float[] { ethernetConnected, ethernetNotConnected, ethernetOffline, ethernetUncontrollable };
                ret_data.Values_FWInfoStatus = new float[] { firmwareCurrent, firmwareOutdated, firmwareLatestUnknown };

                // The top lists are taken from USB and USB-C rows together.
                var ret_1stClass = Portsense_UI_Helper.GetTop5ClsValues(listPortsense);
                ret_data.Values_USBClass = ret_1stClass.Item1;
                ret_data.CategoryLabels_USBClass = ret_1stClass.Item2;
                var ret_VenderName = Portsense_UI_Helper.GetTop10VendorUSBValues(listPortsense);
                ret_data.Values_Vendor = ret_VenderName.Item1;
                ret_data.CategoryLabels_Vendor = ret_VenderName.Item2;
                var ret_Chart1 = Portsense_UI_Helper.GetTop10ClsValues(listPortsense);
                ret_data.Values_VendorXCls = ret_Chart1.Item1;
                ret_data.CategoryLabels_VendorXCls = ret_Chart1.Item2;
            });

            return ret_data;
        }

        /// <summary>
        /// Get USBC Connected Data
        /// </summary>
        /// <returns></returns>
        public async Task<List<DashboardOutputData.ExportUSBConnectedDataClass>> GetExportUSBConnectedData(IList<Dock> docks)
        {
            // Produces one row per occupied USB port on each in-use dock, using the same WifiAP
            // report as the dashboard.
            List<DashboardOutputData.ExportUSBConnectedDataClass> ExportUSBConnectedData = new List<DashboardOutputData.ExportUSBConnectedDataClass>();
            await Realm.WriteAsync(() =>
            {
                foreach (Dock dock in docks)
                {
                    StatusState status = dock.Status?.GetStatusState() ?? StatusState.Offline;
                    if (status == StatusState.InUse)
                    {
                        UsbDeviceStatus deviceStatus = null;

                        if (!string.IsNullOrWhiteSpace(dock.WifiAP) && !String.IsNullOrWhiteSpace(dock.WifiAP))
                        {
                            if (dock.WifiAP.Contains("portsense") == true)
                            {
                                try
                                {
                                    deviceStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<UsbDeviceStatus>(dock.WifiAP);
                                }
                                catch (Exception e)
                                {
                                    // A report that fails to parse skips this dock only.
                                    continue;
                                }

                                if (deviceStatus != null)
                                {
                                    if (deviceStatus != null)
                                    {
                                        // Numbering counts every port, empty ones included, so it
                                        // follows port position: a device on the third USB-A port
                                        // with the first two empty is reported as "USB 3". USB-A
                                        // and USB-C are numbered separately, each starting at 1.
                                        int count_usba = 0;
                                        foreach (UsbPortInfo usbaInfo in deviceStatus.Data[0].Usbas)
                                        {
                                            count_usba++;
                                            if (usbaInfo.portsense.vid != 0)
                                            {
                                                DashboardOutputData.ExportUSBConnectedDataClass data = new DashboardOutputData.ExportUSBConnectedDataClass();
                                                data.DeviceName = dock.Name;
                                                data.Model = dock.ModelName;
                                                data.SerialNo = dock.SerialNo;
                                                data.Port = "USB " + count_usba.ToString();
                                                data.VendorID = usbaInfo.portsense.vid.ToString("X4");
                                                data.ProductID = usbaInfo.portsense.pid.ToString("X4");
                                                data.USBClass = UsbClassData.GetClassName(usbaInfo.portsense.cls);
                                                data.VendorName = usbaInfo.portsense.mfg;
                                                data.ProductName = usbaInfo.portsense.prd;
                                                ExportUSBConnectedData.Add(data);
                                            }
                                        }

                                        int count_usbc = 0;
                                        foreach (UsbTypeCInfo usbcInfo in deviceStatus.Data[0].Usbcs)
                                        {
                                            count_usbc++;
                                            if (usbcInfo.portsense.vid != 0)
                                            {
                                                DashboardOutputData.ExportUSBConnectedDataClass data = new DashboardOutputData.ExportUSBConnectedDataClass();
                                                data.DeviceName = dock.Name;
                                                data.Model = dock.ModelName;
                                                data.SerialNo = dock.SerialNo;
                                                data.Port = "USB-C " + count_usbc.ToString();
                                                data.VendorID = usbcInfo.portsense.vid.ToString("X4");
                                                data.ProductID = usbcInfo.portsense.pid.ToString("X4");
                                                data.USBClass = UsbClassData.GetClassName(usbcInfo.portsense.cls);
                                                data.VendorName = usbcInfo.portsense.mfg;
                                                data.ProductName = usbcInfo.portsense.prd;
                                                ExportUSBConnectedData.Add(data);
                                            }
                                        }
                                    }                                        
                                }
                            }
                        }
                    }
                }
            });

            return ExportUSBConnectedData;
        }

        #endregion

        #region Realm Functions

        /// <summary>
        /// Send rename request to MQTT. (Step 1: Start)
        /// </summary>
        /// <param name="newName"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task SendRenameAsync(string newName)
        {
            // Unlike the update methods, this throws instead of returning silently.
            if (!IsValid)
            {
                throw new InvalidOperationException("The data is invalid.");
            }
            if (String.IsNullOrEmpty(newName))
            {
                throw new ArgumentNullException("Name cannot be empty.");
            }
            // An exactly equal name returns without a write.
            if (Name == newName)
            {
                return;
            }

            // The check is case-insensitive over all docks of the owning site, this one included.
            // Renaming "dock1" to "Dock1" therefore throws as a duplicate. Parent.First() throws
            // when the dock belongs to no site.
            bool exist = Parent.First().Docks.Any(item => item.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));
            if (exist)
            {
                throw new InvalidOperationException("The name " + newName + " already exist, please change a new name.");
            }

            // Only the local record is renamed here.
            await Realm.WriteAsync(() =>
            {
                Name = newName;
            });
        }

        /// <summary>
        /// Send remove request to MQTT. (Step 1: Start)
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        internal async Task SendRemoveAsync()
        {
            // Unlike DeleteAsync, an invalid dock throws here instead of being ignored.
            if (!IsValid)
            {
                throw new InvalidOperationException("The data is invalid.");
            }
            await DeleteAsync();
        }

        #endregion
    }
}
