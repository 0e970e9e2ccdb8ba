using MQTTnet.Protocol;
using SmartDockShared.Models;
using Newtonsoft.Json;
using Serilog;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

using System.ComponentModel;
using Realms;
using System.Security.Cryptography.X509Certificates;

using RestfulAPI_SimDatabase;
using SmartDockShared.Snmp;
using System.Collections.Concurrent;
using static SmartDockShared.SmartDockSDK;
using SmartDockShared.Http;
using System.Diagnostics;

namespace SmartDockShared
{
    public class SmartDockSDK
    {
        public LoggedinAccount CurrentLoggedinAccount { get; private set; } = new();
        private bool initialized;
        public static IPAddress Server_IP = IPAddress.Loopback;
        public static string Server_Interface = "";
        public static string APPName = "";
        public static List<Custom_IP> Custom_IPs = new List<Custom_IP>();
        public static string TargetNICId;
        public static SmartDockSDK Instance { get; set; }
        public static SmartDockShared.Snmp.DiscoveredDevice[] Discovereds { get; set; }
        public Site? DockNaviSite { get; private set; }
        private Realm? localRealm { get; set; }
        private Mqtt.MqttClient? mqttClient
        { get; set; }
        public delegate void RecieveEventHandler(string topic, string payload);
        public event RecieveEventHandler RecieveEventSDKHandler;
        private CancellationTokenSource? mqttCancellation { get; set; }

        
        /// <summary>
        /// Picks the IPv4 address of an up, non-virtual Wi-Fi or Ethernet interface. Each later
        /// match overwrites the earlier one, so the interface enumeration order decides the result.
        /// With no match it falls back to loopback and leaves Server_Interface as it was.
        /// </summary>
        private void Get_ServerIP()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            IPAddress Selected_IP = IPAddress.Loopback;

            foreach (var iface in interfaces)
            {
                if (iface.OperationalStatus == OperationalStatus.Up)
                {

                    // Lower-casing makes the virtual-adapter filter case-insensitive.
                    string desc = iface.Description.ToLower();
                    // skip virtual stuff
                    if (!desc.Contains("virtual") && !desc.Contains("vmware") && !desc.Contains("hyper-v"))
                    {
                        var ipProps = iface.GetIPProperties();
                        foreach (var ip in ipProps.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                                {
                                    Selected_IP = ip.Address;
                                    Server_Interface = iface.Name + " (" + Selected_IP.ToString() + ")";
                                }
                                else if (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                {
                                    Selected_IP = ip.Address;
                                    Server_Interface = iface.Name + " (" + Selected_IP.ToString() + ")";
                                }


                            }
                        }
                    }
                }
            }
            Server_IP = Selected_IP;
        }
        /// <summary>
        /// Runs once per instance. The flag is set only at the end, so a throw before that lets a
        /// later call run the whole setup again.
        /// </summary>
        public async Task Initialize(string appPath)
        {
            if (initialized)
            {
                return;
            }


            //Create appPath
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }
            // The folder name minus every "APP" becomes APPName, e.g. "SmartDockAPP" gives
            // "SmartDock". The replace is case-sensitive.
            APPName = Path.GetFileName(appPath);
            APPName = APPName.Replace("APP", "").Trim();

            //Initial Log
            Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Debug()
            .CreateLogger();


            // InitialRealm logs and rethrows its exceptions, so a failure leaves the SDK
            // uninitialized.
            await InitialRealm(appPath);

            //Initial DockModel
            try
            {
                // Both keys must be present. Any parse or lookup failure is ignored and leaves the
                // DeviceModelHelper tables as they were.
                var ChipReport_VersionSetting = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(Chip_Version.ReportVersionSetting);
                DeviceModelHelper.ChipNameofReport = ChipReport_VersionSetting!["ChipReportSetting"];

                var ChipNameForBinfile = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(Chip_Version.ChipNameForBinfile);
                DeviceModelHelper.ChipNameofBinFile = ChipNameForBinfile!["ChipNameForChip"];
            }
            catch { }

            Log.Information("SmartDockSDK initialized");
            initialized = true;
        }

        private async Task InitialRealm(string appPath)
        {
            try
            {
                // Load Realm
                var dbPath = Path.Combine(appPath, "SmartDockSDK.realm");
                // A schema change deletes the local database instead of migrating it.
                var configuration = new RealmConfiguration(dbPath)
                {
                    ShouldCompactOnLaunch = (total, used) =>
                {

                    Log.Information($"Realm size: path={dbPath}, total={HumanReadableByteCount(total)}, used={HumanReadableByteCount(used)}");
                    // Compacts only when the file exceeds 100 MiB (104,857,600 bytes) and more
                    // than half of it is used. For example, total 200 MiB with 120 MiB used gives
                    // 0.6, so it compacts.
                    return total > (100 * 1048576) && ((double)used / total) > 0.5;

                },
                    ShouldDeleteIfMigrationNeeded = true,
                };

                localRealm = Realm.GetInstance(configuration);

                // Looks the site up by key "DockNaviSite" and creates it on first launch, so
                // exactly one such record exists afterwards.
                Site? Present_DockNaviSite = localRealm.Find<Site>("DockNaviSite");
                if (Present_DockNaviSite == null)
                {
                    Present_DockNaviSite = await localRealm.WriteAsync(() =>
                    {
                        Site new_site = new Site
                        {
                            Id = "DockNaviSite"
                        };
                        return localRealm.Add(new_site);
                    });
                }
                DockNaviSite = Present_DockNaviSite!;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Realm initialization failed");
                throw;
            }
        }


        /// <summary>
        /// Publishes the silent-mode command before the firmware-update command on the same uplink
        /// group. mqttClient must be set by EnableMQTTAsync2 first, because awaiting the null a
        /// null client yields throws NullReferenceException.
        /// </summary>
        public async Task Trigger_Firmware_DownloadAsync(string fwUpgrade_ID, string uplinkGroup, string siteID, bool silentModeOn)
        {

            //Update silentMode
            var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{siteID}/uplinkgroups/{uplinkGroup}/cmd/silentupdatemode";
            var model = new FirmwareUpdateMode
            {
                silentMode = silentModeOn
            };
            // sessID is a get-only property read at serialization time, so each payload carries
            // the current Unix time in seconds.
            var payload = JsonConvert.SerializeObject(model, Newtonsoft.Json.Formatting.Indented);
            await mqttClient?.PublishMessageAsync(topic, payload)!;

            //Download FW
            topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{siteID}/uplinkgroups/{uplinkGroup}/cmd/firmwareupdate";
            var otaModel = new OTA
            {
                fwUpgradeID = fwUpgrade_ID
            };
            payload = JsonConvert.SerializeObject(otaModel, Newtonsoft.Json.Formatting.Indented);
            await mqttClient?.PublishMessageAsync(topic, payload)!;

        }
        public async Task Trigger_Firmware_DownloadAsync(string fwUpgrade_ID, string uplinkGroup, string siteID)
        {

            //Download FW
            var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{siteID}/uplinkgroups/{uplinkGroup}/cmd/firmwareupdate";
            var model = new OTA
            {
                fwUpgradeID = fwUpgrade_ID
            };
            var payload = JsonConvert.SerializeObject(model, Newtonsoft.Json.Formatting.Indented);
            await mqttClient?.PublishMessageAsync(topic, payload)!;

        }

        /// <summary>
        /// The payload is published unchanged; the caller must supply the full dockstatuses JSON.
        /// </summary>
        public async Task Set_Control_Dock(Dock _dock, string payload)
        {
            var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{_dock.SiteID}/uplinkgroups/{_dock.UplinkGroupID}/cmd/dockstatuses";
            await mqttClient?.PublishMessageAsync(topic, payload)!;
        }
        /// <summary>
        /// Sends one syncConfig command per dock of the shared Instance's site, reusing one
        /// payload, so every dock gets the same sessID. Any exception ends the loop silently, and
        /// the remaining docks get nothing.
        /// </summary>
        public async Task Set_Async_to_All_Dock()
        {

            try
            {
                SyncConfig sync = new SyncConfig();
                string jsonpayload = JsonConvert.SerializeObject(sync);
                foreach (Dock dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                {
                    var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{dock.SiteID}/uplinkgroups/{dock.UplinkGroupID}/cmd/syncConfig";
                    await mqttClient?.PublishMessageAsync(topic, jsonpayload)!;
                }

            }
            catch { }

        }

        public async Task Get_Device_Version(string uplinkGroup, string siteID)
        {
            var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{siteID}/uplinkgroups/{uplinkGroup}/cmd/getversion";
            Get_Version_MQTT get_Version = new Get_Version_MQTT();
            // The target dock list is always the single entry 101.
            get_Version.docks = new int[] { 101 };
            var payload = JsonConvert.SerializeObject(get_Version, Newtonsoft.Json.Formatting.Indented);
            await mqttClient?.PublishMessageAsync(topic, payload)!;

        }

        /// <summary>
        /// The topic is used exactly as given, without the MQTTTopicRoot prefix.
        /// </summary>
        public async Task Get_Device_Version_From_Topic(string topic)
        {
            Get_Version_MQTT get_Version = new Get_Version_MQTT();
            get_Version.docks = new int[] { 101 };
            var payload = JsonConvert.SerializeObject(get_Version, Newtonsoft.Json.Formatting.Indented);
            await mqttClient?.PublishMessageAsync(topic, payload)!;

        }

        public async Task Set_One_Device_Reset(Dock _dock)
        {
            try
            {
                await Set_One_Device_Reset(_dock.SiteID, _dock.UplinkGroupID);
            }
            catch
            {

            }
        }

        /// <summary>
        /// The reset body has the same shape as a version query (sessID plus docks {101}). All
        /// errors are swallowed.
        /// </summary>
        public async Task Set_One_Device_Reset(string siteID,string uplinkGroupID)
        {
            try
            {
                var topic = SimulationDatabase.MQTTTopicRoot + $"/sites/{siteID}/uplinkgroups/{uplinkGroupID}/cmd/reset";
                Get_Version_MQTT get_Version = new Get_Version_MQTT();
                get_Version.docks = new int[] { 101 };
                var payload = JsonConvert.SerializeObject(get_Version, Newtonsoft.Json.Formatting.Indented);
                await mqttClient?.PublishMessageAsync(topic, payload)!;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Publishes at the root level rather than per site. It returns silently when there is no
        /// client, no topic root or a blank payload.
        /// </summary>
        public async Task Set_OSD_Task(string taskMQTTModel)
        {
            try
            {
                if (mqttClient == null) return;
                if (string.IsNullOrWhiteSpace(SimulationDatabase.MQTTTopicRoot)) return;
                if (string.IsNullOrWhiteSpace(taskMQTTModel)) return;

                
                var topic = SimulationDatabase.MQTTTopicRoot + $"/cmd/OSDTask";
                if (string.IsNullOrWhiteSpace(taskMQTTModel)) taskMQTTModel = "";
                await mqttClient?.PublishMessageAsync(topic, taskMQTTModel)!;
            }
            catch
            {

            }
        }

        #region Server - visit and manage
        /// <summary>
        /// Copies the live query into an array. It needs the Realm that Initialize opens.
        /// </summary>
        public Server[] GetServers()
        {
            List<Server> servers = new List<Server>();
            servers.AddRange(localRealm!.All<Server>());
            return servers.ToArray();
        }

        public Server? GetUsingServer()
        {
            // If several servers are flagged IsUsing, the first one Realm returns wins.
            return localRealm!.All<Server>().FirstOrDefault(server => server.IsUsing);
        }
        #endregion

        #region MQTT - control device
        /// <summary>
        /// The in-memory account is cleared first, so listeners see the logout even if the database
        /// write throws. Accounts are kept but flagged logged-out. Every Site is removed, and an empty
        /// DockNaviSite record takes the old one's place. The finally block always resets CloudRest
        /// and drops MQTT.
        /// </summary>
        public async Task Logout()
        {
            try
            {
                CurrentLoggedinAccount.Account = null; // Reset current Logged in Account
                await localRealm!.WriteAsync(() =>
                {
                    var loggedAccounts = localRealm!.All<Account>();
                    foreach (var account in loggedAccounts)
                    {
                        account.IsLogged = false;
                    }
                    localRealm.RemoveAll<Site>();
                    DockNaviSite = localRealm.Add(new Site { Id = "DockNaviSite" });
                    localRealm.RemoveAll<Location>();
                    localRealm.RemoveAll<Models.Group>();
                    localRealm.RemoveAll<Uplink>();
                    localRealm.RemoveAll<Dock>();
                    localRealm.RemoveAll<Firmware>();
                });
            }
            finally
            {
                CloudRest.Reset();
                await DisableMQTT();
            }

        }


        /// <summary>
        /// Replaces any existing client. Port 8883 is the standard MQTT-over-TLS port, and the
        /// certificate, private key and root CA travel together as one tuple. The receive handler
        /// is attached before ConnectAsync, so early messages are forwarded.
        /// </summary>
        public async Task EnableMQTTAsync2(string mqttCertPem, string mqttPriKey, string mqttRootCA)
        {
            SmartDockShared.Models.Account account = new Models.Account();

            mqttClient?.Dispose();

            var subscribTopics = new List<string>();

            mqttClient = new Mqtt.MqttClient("", 8883, "Myself_Client", Tuple.Create(mqttCertPem, mqttPriKey, mqttRootCA),subscribTopics,Server_IP.ToString());


            mqttClient.RecieveEventHandler1 += MQTTClientReceiveHandler;

            mqttCancellation = new CancellationTokenSource();
            // mqttCancellation was just assigned, so the CancellationToken.None branch is never
            // taken here.
            mqttClient.MessageHandler = new Mqtt.MessageHandler(account, mqttCancellation?.Token ?? CancellationToken.None);
            await mqttClient.ConnectAsync();
        }


        /// <summary>
        /// Forwards broker messages to SDK subscribers and does nothing when there are none.
        /// </summary>
        public void MQTTClientReceiveHandler(string topic, string payload)
        {

            if (RecieveEventSDKHandler != null)
            {
                RecieveEventSDKHandler?.Invoke(topic, payload);
            }

        }




        /// <summary>
        /// Works even when MQTT was never enabled, since both fields are null-checked. The client
        /// is disposed before its token is cancelled.
        /// </summary>
        public async Task DisableMQTT()
        {

            mqttClient?.Dispose();
            mqttClient = null;
            mqttCancellation?.Cancel();

        }
        #endregion

        #region Utilities
        /// <summary>
        /// Uses decimal units of 1000, e.g. 1,500,000 gives exp 2 and "1.5 MB". Inputs must stay
        /// below 10^15 bytes, because exp 5 has no entry in the unit table.
        /// </summary>
        static private string HumanReadableByteCount(ulong bytes)
        {
            if (bytes < 1000)
            {
                return $"{bytes} B";
            }

            int exp = (int)(Math.Log(bytes) / Math.Log(1000));
            string unit = new string[] { "KB", "MB", "GB", "TB" }[exp - 1];
            double result = bytes / Math.Pow(1000, exp);

            return $"{result:F1} {unit}";
        }
        #endregion



    }

    public class SmartDockSDKElnoro : SmartDockSDK
    {
        public SmartDockSDKElnoro()
        {

        }


    }

    /// <summary>
    /// Raises PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public class LoggedinAccount : INotifyPropertyChanged
    {
        private Account account;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Account Account
        {
            get { return account; }
            set
            {
                account = value;
                OnPropertyChanged(nameof(Account));
            }
        }
    }

    /// <summary>
    /// sessID is recomputed on every read, so two serializations a second apart carry different
    /// IDs.
    /// </summary>
    public class OTA
    {


        public string sessID
        {
            get
            {
                long sessionID = DateTimeOffset.Now.ToUnixTimeSeconds();
                return sessionID.ToString();
            }
        }

        public string fwUpgradeID { get; set; }
        public int[] docks { get; set; }

        public OTA()
        {

            docks = new int[] { 101 };
        }
    }

    public class FirmwareUpdateMode
    {
        public string sessID
        {
            get
            {
                long sessionID = DateTimeOffset.Now.ToUnixTimeSeconds();
                return sessionID.ToString();
            }
        }

        public int[] docks { get; set; }
        public bool silentMode { get; set; }

        public FirmwareUpdateMode()
        {

            docks = new int[] { 101 };
            silentMode = false;
        }
    }

    /// <summary>
    /// docks is null unless the caller sets it; every caller in this file sets {101}.
    /// </summary>
    public class Get_Version_MQTT
    {
        public string sessID
        {
            get
            {
                long sessionID = DateTimeOffset.Now.ToUnixTimeSeconds();
                return sessionID.ToString();
            }
        }

        public int[] docks { get; set; }


    }

    public class SyncConfig
    {
        public string sessID
        {
            get
            {
                long sessionID = DateTimeOffset.Now.ToUnixTimeSeconds();
                return sessionID.ToString();
            }
        }

        public int[] docks { get; set; } = new int[] { 101 };



    }
}
