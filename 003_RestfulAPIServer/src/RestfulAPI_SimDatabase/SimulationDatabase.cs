using ZallaTia.Controllers;
using ZallaTia.Models;
using ZallaTia.Services;
using Microsoft.AspNetCore.Routing.Constraints;
using Newtonsoft.Json;
using RestfulAPI_Server.Web.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;

namespace RestfulAPI_SimDatabase
{
    /// <summary>
    /// Static store for paths, loaded settings and catalogues. Initialize must run before anything
    /// else here, because every path field stays null until it does.
    /// </summary>
    public static class SimulationDatabase
    {
        public static bool Debug_Mode = false;

        public static string MQTT_PemCert = "";
        public static string MQTT_PemPrivateKey = "";
        public static string MQTT_PemPublicKey = "";
        public static string MQTTandRestfulCertPath = "";

        public static Dictionary<string, string> ZIPFile_APIID_DB = new();
        public static string Debug_File_Path;
        public static string DB_BaseFolder_Path;
        public static string DB_FWFile_Path;
        public static string DB_FWHistory_Path;
        public static string DB_RestfulAPI_Path;
        public static string DB_RestfulAPI_Dock_Path;
        public static string DB_RestfulAPI_Sitemqttcer_Path;
        public static string DB_RestfulAPI_MqttInfo_Path;
        public static string DB_RestfulAPI_Dockconf_Path;
        public static string DB_Statistics_Path;
        public static string DB_OSDImage_Path;
        public static string Server_Data_Path;
        public static Server_Data_DockNavi Server_Data_DockNavi1 = new Server_Data_DockNavi();
        public static List<Debug_Check_Data> Debug_Check_Data1 = new List<Debug_Check_Data>() { };
        public delegate string GetSiteIDEvent(string message);
        public static GetSiteIDEvent? GetSiteIDEvent1;
        public static string SiteID_Word;
        public static string MQTTTopicRoot = "DockNavi-prod";
        public static System.Timers.Timer? Scanning_Timer;
        public static int Scanning_Progres = 0;
        public static string Scanning_Wording = "";
        public static int ScanningDeviceCount = 0;
        public static bool AnotherAPPisRunning = false;
        public static bool BrandInitialSuccess = false;
        public static string ComputerIDPath;

        public static string LicenseKeyPath;
        public static string LicenseKeyRecordPath;
        public static string WelcomePageWordingPath;
        public static List<string> testtest2 = new List<string>();
        public static List<string> testtest3 = new List<string>();
        /// <summary>
        /// Maps each firmware stream that Initial_FW_URLs keeps open to the full path of its .bin
        /// file.
        /// </summary>
        public static Dictionary<FileStream, string> FSS_Controller_Reader = new Dictionary<FileStream, string>();

        public static string PublicKeyForLicensePath = "";
        public static string Public_Key_Pem_For_License = "";
        public static bool Has_PublicKey_of_License_File = false;

        public static string AllPageImagePath;

        public static List<string> MacAddresses = new List<string>();

        public static int Device_Capacity = 5;
        public static string ComputerID = "";


        public static int Maximun_Device_Capacity = 65535;

        public static List<RestfulAPI_Server.Utils.DockNaviKeyRecordClass> DockNaviKeyRecords = new List<RestfulAPI_Server.Utils.DockNaviKeyRecordClass>();
        public static string FW_Packet_Nodata_Word = " - ";
        /// <summary>
        /// Also the name of the base folder that Initialize creates under the path passed to it.
        /// </summary>
        public static string SimulationDatabaseWord = "SimulationDatabase";
        public static string PinCheckPath;

        public static string PingCheck_PingCode;
        public static bool PingCheck_Enable;
        public static bool PindToConnectCheck;
        public static string DockName;
        /// <summary>
        /// Keyed by vendor ID. It is replaced, not filled in place, by Initial_USBPortSenseAsync.
        /// </summary>
        public static Dictionary<int, ProtSense.UsbVendor> USB_VID_PID_Dict = new();
        public static bool PortSenseEnable = false;
        public static bool DashboardEnable = false;
        public static bool DebugModeEnable = false;
        public static bool MQTTDebugLogEnable = false;
        public static bool RestfulAPIDebugLogEnable = false;
        public static bool LogEnable = false;
        public static bool OSDEnable = false;
        public static bool ExpoAPIEnable = false;
        public static bool IPV6Enable = false;
        public static string DebugLogPath = "";
        public static bool Is802p1X = false;
        /// <summary>
        /// Creates any missing folder or file and leaves existing ones alone. ServerData.json and
        /// ConnectionData.json are the exceptions: they are rewritten when they are missing or fail
        /// to load.
        /// </summary>
        public static void Initialize(string mauiPath)
        {
            // Try to find SimulationDatabase in Maui
            DB_BaseFolder_Path = Path.Combine(mauiPath, SimulationDatabaseWord);
            if (Path.Exists(DB_BaseFolder_Path) == false)
            {
                Directory.CreateDirectory(DB_BaseFolder_Path);
            }

            // Check FW file
            DB_FWFile_Path = Path.Combine(DB_BaseFolder_Path, "FW_File");
            if (Path.Exists(DB_FWFile_Path) == false)
            {
                Directory.CreateDirectory(DB_FWFile_Path);
            }

            //Check restfull
            {
                // check filder
                DB_RestfulAPI_Path = Path.Combine(DB_BaseFolder_Path, "RestfulData");
                if (Path.Exists(DB_RestfulAPI_Path) == false)
                {
                    Directory.CreateDirectory(DB_RestfulAPI_Path);
                }
                // Dock
                DB_RestfulAPI_Dock_Path = Path.Combine(DB_RestfulAPI_Path, "Docks.json");
                if (Path.Exists(DB_RestfulAPI_Dock_Path) == false)
                {
                    // An empty file is enough, because Initial_RestfulAPI_Endpoint treats blank
                    // text as "use defaults". It still needs the file to exist, because it calls
                    // ReadAllText without an existence check.
                    File.WriteAllText(DB_RestfulAPI_Dock_Path, "");
                }

                // Site, Mqtt Cert
                DB_RestfulAPI_Sitemqttcer_Path = Path.Combine(DB_RestfulAPI_Path, "Sitemqttcertses.json");
                if (Path.Exists(DB_RestfulAPI_Sitemqttcer_Path) == false)
                {
                    File.WriteAllText(DB_RestfulAPI_Sitemqttcer_Path, "");
                }

                // MQTT 
                DB_RestfulAPI_MqttInfo_Path = Path.Combine(DB_RestfulAPI_Path, "mqtt_Information.json");
                if (Path.Exists(DB_RestfulAPI_MqttInfo_Path) == false)
                {
                    File.WriteAllText(DB_RestfulAPI_MqttInfo_Path, "");
                }


                // Dock Conf
                DB_RestfulAPI_Dockconf_Path = Path.Combine(DB_RestfulAPI_Path, "dockconf.json");
                if (Path.Exists(DB_RestfulAPI_Dockconf_Path) == false)
                {
                    File.WriteAllText(DB_RestfulAPI_Dockconf_Path, "");
                }
            }

            string serverDataPath = Path.Combine(DB_BaseFolder_Path, "ServerData");
            if (Path.Exists(serverDataPath) == false)
            {
                Directory.CreateDirectory(serverDataPath);
            }
            Server_Data_Path = Path.Combine(serverDataPath, "ServerData.json");
            // Both branches below set this, so the starting value only matters for readability.
            bool loadError = true;
            if (Path.Exists(Server_Data_Path) == false)
            {
                loadError = true;
            }
            else
            {
                try
                {
                    Server_Data_DockNavi temp = JsonConvert.DeserializeObject<Server_Data_DockNavi>(File.ReadAllText(Server_Data_Path));
                    // One missing field, or an empty DocksID list, rejects the whole file. Nothing
                    // is copied before this check, so a rejected file leaves Server_Data_DockNavi1
                    // untouched.
                    if (temp == null || temp.UplinkGroup == null || temp.TimeTick == null || temp.DocksID == null || temp.NetInterfaceAndIP == null || temp.IdlingTime == null || temp.DocksID.Count == 0)
                    {
                        throw new Exception();
                    }
                    Server_Data_DockNavi1.UplinkGroup = temp.UplinkGroup;
                    Server_Data_DockNavi1.TimeTick = temp.TimeTick;
                    Server_Data_DockNavi1.IdlingTime = temp.IdlingTime;
                    Server_Data_DockNavi1.DocksID = new List<string>();
                    Server_Data_DockNavi1.NetInterfaceAndIP = temp.NetInterfaceAndIP;
                    foreach (string guid in temp.DocksID)
                    {
                        Server_Data_DockNavi1.DocksID.Add(guid);
                    }
                    loadError = false;
                }
                catch
                {
                    loadError = true;
                }
            }
            if (loadError)
            {
                // A failed load gives the server a new identity and persists it at once, so the
                // next start loads these values instead of making new ones.
                Server_Data_DockNavi1.UplinkGroup = Guid.NewGuid().ToString();
                Server_Data_DockNavi1.TimeTick = DateTime.Now.Ticks.ToString();
                Server_Data_DockNavi1.IdlingTime = 0;
                // This adds one new dock ID to whatever list the default instance already holds.
                // The ?. skips the add when that list is null.
                Server_Data_DockNavi1.DocksID?.Add(Guid.NewGuid().ToString());
                string json = JsonConvert.SerializeObject(Server_Data_DockNavi1, Formatting.Indented);
                File.WriteAllText(Server_Data_Path, json);
            }


            // MQTT Cert 
            MQTTandRestfulCertPath = Path.Combine(serverDataPath, "ConnectionData.json");
            // loadError is reused from the server-data step, so it must be reset here.
            loadError = false;
            if (Path.Exists(MQTTandRestfulCertPath) == false)
            {
                loadError = true;
            }
            else
            {
                try
                {
                    RestfulAPI_Server.Utils.The_Certificate theCertificate=JsonConvert.DeserializeObject<RestfulAPI_Server.Utils.The_Certificate>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(MQTTandRestfulCertPath)), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));


                    MQTT_PemCert = theCertificate.Pem_CA;
                    MQTT_PemPrivateKey = theCertificate.Pem_PrivateKey;
                    MQTT_PemPublicKey = theCertificate.Pem_PublicKey;
                    loadError = false;
                }
                catch
                {
                    loadError = true;
                }
            }
            if (loadError)
            {
                // A missing or undecryptable ConnectionData.json always produces a fresh CA and
                // gateway key pair, and that pair overwrites the file.
                CreatMQTTandRestfulCertificate();
            }

            // SN Public key
            try
            {
                // On success the field is replaced by its decrypted text. On any failure the field
                // keeps its old value and the flag is cleared.
                Public_Key_Pem_For_License = RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(Public_Key_Pem_For_License), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey);
                Has_PublicKey_of_License_File = true;
            }
            catch (Exception)
            {
                Has_PublicKey_of_License_File = false;
            }

            if (Has_PublicKey_of_License_File == false && IsDevelopment == true)
            {
                Public_Key_Pem_For_License = RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String("cH2jaWpUmirnGnBTj06+nI4aEeCViSLcd/iR1TxHcEkLCdnJthnUQVZlX0fNOF0w0aMnJ/e+prkSTjMnQexLHrcpgzajMQ/3A7gVUTd558RNFrEbwnFpROXtqzFpzzgLLUijwnvWMTtUzESOj/6Q6I6TtH3ldhnNbQPROb90gY0f8VdeQOtF9CV+SOV3TjMfKHNNaAgVr1K4WwCm5DPVpKPpxsV/dlobuqRsLeiJIhyNzpuI88bUeld3GW57wr5br30cTNlJVddKM6Cdw1XT2Hw/w+xrDZGR8Mtbo01kQWvaZ9kAiNJ08smoBmwghxhMOIrKge7pkYfMAvYL8lf0ZsdFVrH3RbPOEi5Da4lbveEdnegCqhLei/Yf5vvfcEWwjS3vWs65rlgEdVhdQzB3yiKZmHuOlTWyPdby5Bh8G7EoV1RuOQWQZuyIyJboV9zPKs/z/18I9+QbvElNqsZUVu+k3BRqGXFPImGSaGv9CRqCKgYmym8/IK/HUUq72301G1i/wsh6SZeNaYehk9NOsrXcrOCcSV7k1Q6veJxNuy5HvBS3u7i0rc9FWPIsyiiplRvPs3KnDnn8ekQifB0Wfq3YwBwbAXRiwTPPmS1tKPu="), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey);
                Has_PublicKey_of_License_File = true;
            }
            LicenseKeyPath = Path.Combine(serverDataPath, "LicenseKey.ini");

            LicenseKeyRecordPath = Path.Combine(serverDataPath, "LicenseKeyRecord.ini");
            try
            {
                if (!Path.Exists(LicenseKeyRecordPath))
                {
                    DockNaviKeyRecords.Clear();
                }
                else
                {
                    // This file is decrypted with Public_Key_Pem_For_License, not TheKey, so it
                    // depends on the licence-key step above having run first.
                    DockNaviKeyRecords = JsonConvert.DeserializeObject<List<RestfulAPI_Server.Utils.DockNaviKeyRecordClass>>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(LicenseKeyRecordPath)), Public_Key_Pem_For_License));
                }
            }
            catch
            {
                // A failed read keeps the current list object but empties it.
                DockNaviKeyRecords?.Clear();
            }

            // Decrypted text of "null" deserializes to null, and the rest of the code expects a
            // list.
            if (DockNaviKeyRecords == null)
            {
                DockNaviKeyRecords = new List<RestfulAPI_Server.Utils.DockNaviKeyRecordClass>();
            }


            ComputerIDPath = Path.Combine(serverDataPath, "ComputerID.ini");

            // Debug Data
            string debugDataPath = Path.Combine(DB_BaseFolder_Path, "DebugData");
            if (Path.Exists(debugDataPath) == false)
            {
                Directory.CreateDirectory(debugDataPath);
            }
            Debug_File_Path = Path.Combine(debugDataPath, "DebugData.json");
            if (Path.Exists(Debug_File_Path) == false)
            {
                Directory.CreateDirectory(debugDataPath);
                File.WriteAllText(Debug_File_Path, "");
            }

            // Langugage
            AllPageImagePath = Path.Combine(DB_BaseFolder_Path, "UserInterface");
            WelcomePageWordingPath = Path.Combine(AllPageImagePath, "Welcome.ini");

            PinCheckPath = Path.Combine(serverDataPath, "PinData.json");

            DebugLogPath = Path.Combine(DB_BaseFolder_Path, "DebugLog");
            if (Path.Exists(DebugLogPath) == false)
            {
                Directory.CreateDirectory(DebugLogPath);
            }

            DB_Statistics_Path = Path.Combine(serverDataPath, "Statistics.ini");
            DB_OSDImage_Path = Path.Combine(serverDataPath, "OSDImages");

            // These must run last. They read DB_FWFile_Path, Debug_File_Path and the RestfulData
            // files that were created above.
            Initial_FW_URLs();
            Initial_FW_History();
            Initial_RestfulAPI_Endpoint();
            Initial_Debug_Data();
        }
        /// <summary>
        /// Fire-and-forget: callers cannot await this. USB_VID_PID_Dict is empty from the first
        /// statement until the background parse finishes.
        /// </summary>
        public static async void Initial_USBPortSenseAsync()
        {
            await Task.Run(() => {
                USB_VID_PID_Dict = new Dictionary<int, ProtSense.UsbVendor>();
                string filePath = Path.Combine(AppContext.BaseDirectory, "VIDPIDMappingData.txt");
                if (!File.Exists(filePath))
                    return;

                var vendors = new List<ProtSense.UsbVendor>();
                ProtSense.UsbVendor currentVendor = null;

                try
                {
                    foreach (var line in File.ReadLines(filePath))
                    {
                        // Only the end is trimmed, so a product line keeps its leading tab for the
                        // test below.
                        var trimmed = line.TrimEnd();
                        if (string.IsNullOrWhiteSpace(trimmed))
                            continue;
                        if (trimmed.StartsWith("#"))
                            continue;

                        // Vendor lines start at column 0 and product lines start with a tab. For
                        // example, "1a2b  Some Vendor" gives VID 0x1a2b = 6699 and the name "Some
                        // Vendor". Runs of spaces or tabs in the name collapse to single spaces.
                        if (!line.StartsWith("\t"))
                        {
                            var parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 &&
                                int.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out int vid))
                            {
                                currentVendor = new ProtSense.UsbVendor
                                {
                                    VID = vid,
                                    Name = string.Join(" ", parts.Skip(1))
                                };
                                vendors.Add(currentVendor);
                            }
                        }
                        else if (currentVendor != null)
                        {
                            var parts = trimmed.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 &&
                                int.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out int pid))
                            {
                                var prod = new ProtSense.UsbProduct
                                {
                                    PID = pid,
                                    Name = string.Join(" ", parts.Skip(1))
                                };

                                currentVendor.Products.Add(prod);
                                // For a duplicate PID, Products keeps both entries, while
                                // ProductsDict keeps only the last one.
                                currentVendor.ProductsDict[pid] = prod;
                            }
                        }
                    }
                    // ToDictionary throws on a duplicate VID. The catch then leaves the whole map
                    // empty instead of partly filled.
                    USB_VID_PID_Dict = vendors.ToDictionary(v => v.VID);
                }
                catch
                {
                    USB_VID_PID_Dict.Clear();
                }
            });
        }
        /// <summary>
        /// An empty DebugData.json deserializes to null, and that is handled by the check below.
        /// </summary>
        private static void Initial_Debug_Data()
        {
            string jsonString = File.ReadAllText(Debug_File_Path);
            try
            {
                Debug_Check_Data1 = JsonConvert.DeserializeObject<List<Debug_Check_Data>>(jsonString);
            }
            catch
            {
                Debug_Check_Data1 = new();
            }

            if (Debug_Check_Data1 == null)
            {
                Debug_Check_Data1 = new();
            }
        }



        /// <summary>
        /// The file is written before the fields are set. If encryption or the write throws, the
        /// fields keep their previous values.
        /// </summary>
        public static void CreatMQTTandRestfulCertificate()
        {
            var certs = RestfulAPI_Server.Utils.Certificate_Manager.GeneratePemCertificates();
            RestfulAPI_Server.Utils.The_Certificate the_Certificate = new RestfulAPI_Server.Utils.The_Certificate()
            {
                Pem_CA = certs.CAPem,
                Pem_PrivateKey = certs.GatewayKeyPem,
                Pem_PublicKey = certs.GatewayPublicPem,

            };
            string serverInfo_Json = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(JsonConvert.SerializeObject(the_Certificate, Formatting.Indented), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
            File.WriteAllText(MQTTandRestfulCertPath, serverInfo_Json);

            MQTT_PemCert = certs.CAPem;
            MQTT_PemPrivateKey = certs.GatewayKeyPem;
            MQTT_PemPublicKey = certs.GatewayPublicPem;
        }
        public static string FWFolderPath_API { get { return DB_FWFile_Path; } }

        /// <summary>
        /// The folder is "&lt;name&gt;_&lt;version&gt;". A missing version.json is ignored
        /// silently. Any other failure propagates, and the file is rewritten without indentation.
        /// </summary>
        public static void Save_FW_URL_Desc_Json(string version, string name, string desc)
        {
            string jsonFolder = Path.Combine(DB_FWFile_Path, name + "_" + version);
            string jsonPath = Path.Combine(jsonFolder, "version.json");
            if (Path.Exists(jsonPath) == false)
            {
                return;
            }
            FW_Json temp = JsonConvert.DeserializeObject<FW_Json>(File.ReadAllText(jsonPath));
            temp.desc = desc;
            string jsonString = JsonConvert.SerializeObject(temp);
            File.WriteAllText(jsonPath, jsonString);
        }
        /// <summary>
        /// Any failure, a missing file or a null desc returns "".
        /// </summary>
        public static string Read_FW_URL_Desc_Json(string version, string name)
        {
            try
            {
                string jsonFolder = Path.Combine(DB_FWFile_Path, name + "_" + version);
                string jsonPath = Path.Combine(jsonFolder, "version.json");
                if (Path.Exists(jsonPath) == false)
                {
                    return "";
                }
                FW_Json fw_Json = JsonConvert.DeserializeObject<FW_Json>(File.ReadAllText(jsonPath));
                if (fw_Json.desc == null)
                {
                    return "";
                }
                return fw_Json.desc;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Rebuilds the catalogue from scratch. Every folder gets a new GUID on each call, so
        /// package ids are only stable until the next rescan.
        /// </summary>
        public static void Initial_FW_URLs()
        {
            FirmwareurlsService.Firmwareurls1.content.Clear();
            foreach (FileStream oldStream in SimulationDatabase.FSS_Controller_Reader.Keys)
            {
                try
                {
                    oldStream.Dispose();
                }
                catch { }
            }
            SimulationDatabase.FSS_Controller_Reader.Clear();

            var firmwareFolders = Directory.GetDirectories(DB_FWFile_Path).ToList();
            SimulationDatabase.ZIPFile_APIID_DB.Clear();
            foreach (string firmwareFolder in firmwareFolders)
            {
                string ZIPNAME = "";
                string ZIPVersion = "";
                string APIID = Guid.NewGuid().ToString();

                // This is recorded before any validation, so folders that are skipped later still
                // resolve in Get_Guid_From_ZIP_Name.
                SimulationDatabase.ZIPFile_APIID_DB[APIID] = Path.GetFileName(firmwareFolder);

                ZallaTia.Models.FirmZIP firmZIP = new ZallaTia.Models.FirmZIP();
                firmZIP.id = APIID;
                // With no handler attached, no package is catalogued, though ZIPFile_APIID_DB is
                // still filled.
                if (SimulationDatabase.GetSiteIDEvent1 != null)
                {
                    try
                    {
                        // Folder "Dock_1.2" gives name "Dock" and version "1.2". For "A_1_2" only
                        // "1" is taken as the version. A name without "_" throws at [1] and the
                        // folder is skipped.
                        firmZIP.siteID = SimulationDatabase.GetSiteIDEvent1(Path.GetFileName(firmwareFolder).Split("_")[0]);
                        ZIPNAME = Path.GetFileName(firmwareFolder).Split("_")[0];
                        ZIPVersion = Path.GetFileName(firmwareFolder).Split("_")[1];
                        if (string.IsNullOrEmpty(ZIPNAME) || string.IsNullOrEmpty(ZIPVersion))
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }


                    firmZIP.desc = "";

                    var files = Directory.GetFiles(firmwareFolder);


                    FW_Json json_FWInfo;
                    try
                    {
                        // Only the first .json file found is checked, and it must match the
                        // folder's name and version. With no .json file, ReadAllText(null) throws
                        // and the folder is skipped.
                        json_FWInfo = JsonConvert.DeserializeObject<FW_Json>(File.ReadAllText(files.FirstOrDefault(s => s.ToLower().EndsWith(".json", StringComparison.OrdinalIgnoreCase))));
                        if (string.IsNullOrEmpty(json_FWInfo.name) || string.IsNullOrEmpty(json_FWInfo.version))
                        {
                            continue;
                        }
                        if (json_FWInfo.name != ZIPNAME)
                        {
                            continue;
                        }
                        if (json_FWInfo.version != ZIPVersion)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var file in files)
                    {
                        if (Path.GetExtension(file).ToUpper() == ".BIN")
                        {
                            Firmlets firmlets = new();
                            try
                            {
                                // "Main_2.0.1.bin" gives name "Main" and version "2.0.1". A name
                                // with fewer than two parts skips only this file.
                                string[] nameParts = Path.GetFileNameWithoutExtension(file).Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                                firmlets.name = nameParts[0];
                                firmlets.version = nameParts[1];
                                firmlets.id = Guid.NewGuid().ToString();
                                firmlets.sha256 = ComputeSHA256Hash(file);
                                // Four underscores join the folder and file names. For example:
                                // "/fss/S1/Dock_1.2____Main_2.0.1.bin".
                                string fileFolderFileName = Path.GetFileName(Path.GetDirectoryName(file)) + "____" + Path.GetFileName(file);
                                firmlets.url = "/fss/" + firmZIP.siteID + "/" + fileFolderFileName;
                                // This is a substring match on full paths. Each matching file gets
                                // one read stream kept open in the dictionary. Its default sharing
                                // lets others read the file but not write it.
                                if (SimulationDatabase.FSS_Controller_Reader.Values.Any(value => value.Contains(file)) == false)
                                {
                                    FileStream fss = new FileStream(file, FileMode.Open, FileAccess.Read);
                                    SimulationDatabase.FSS_Controller_Reader.Add(fss, file);
                                }

                            }
                            catch
                            {
                                continue;
                            }
                            firmZIP.firmlets.Add(firmlets);
                        }
                        else if (Path.GetExtension(file).ToUpper() == ".JSON")
                        {
                            StreamReader fs = new StreamReader(file);
                            string jsonString = fs.ReadToEnd();
                            try
                            {
                                fs.Close();
                            }
                            catch { }
                            try
                            {
                                var json_json = JsonConvert.DeserializeObject<FW_Json>(jsonString);
                                firmZIP.name = json_json.name;
                                firmZIP.version = json_json.version;
                                firmZIP.Date = json_json.date;
                                firmZIP.desc = json_json.desc;
                            }
                            catch
                            {

                            }
                        }
                    }
                    // Packages with no .bin file, no name or version, or a blank site ID are not
                    // published.
                    if (firmZIP.firmlets.Count == 0 || string.IsNullOrEmpty(firmZIP.name) || string.IsNullOrEmpty(firmZIP.version) || string.IsNullOrWhiteSpace(firmZIP.siteID))
                    {
                        continue;
                    }
                    FirmwareurlsService.Firmwareurls1.content.Add(firmZIP);
                }
            }
        }
        private static void Initial_FW_History()
        {
            string filePath = Path.Combine(Path.Combine(DB_BaseFolder_Path, "ServerData"), "UpgradeHistory.json");
            DB_FWHistory_Path = filePath;
            if (Path.Exists(filePath) == false)
            {
                File.WriteAllText(filePath, "");
            }
        }
        /// <summary>
        /// Returns the first id mapped to a folder name, or "" if there is none.
        /// </summary>
        public static string Get_Guid_From_ZIP_Name(string zIPName)
        {
            try
            {
                List<string> apiIds = SimulationDatabase.ZIPFile_APIID_DB
                    .Where(pair => pair.Value == zIPName)
                    .Select(pair => pair.Key)
                    .ToList();
                if (apiIds == null)
                {
                    return "";
                }
                if (apiIds.Count >= 1)
                {
                    return apiIds[0];
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns 64 lowercase hex characters, two for each of the 32 hash bytes.
        /// </summary>
        public static string ComputeSHA256Hash(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(stream);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2")); // lowercase hex
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Each file is System.Text.Json, then AES, then base64, which is the format
        /// Initial_RestfulAPI_Endpoint reads. An exception stops the remaining writes and is
        /// swallowed, so earlier files can be newer than later ones.
        /// </summary>
        public static void Save_RestfulAPI_Endpoint()
        {
            try
            {
                string text = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(DocksService.Docks1, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_Dock_Path, text);

                string text2 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(SitemqttcertsService.Sitemqttcertses, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_Sitemqttcer_Path, text2);

                string text3 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_MqttInfo_Path, text3);

                string text4 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(DockconfsService.Dockconfses, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_Dockconf_Path, text4);
            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// Same format as Save_RestfulAPI_Endpoint, limited to the site certificate and MQTT files.
        /// </summary>
        public static async Task Save_RestfulAPI_MQTT_Endpoint()
        {
            try
            {
                string text2 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(SitemqttcertsService.Sitemqttcertses, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_Sitemqttcer_Path, text2);

                string text3 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(System.Text.Json.JsonSerializer.Serialize(RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                File.WriteAllText(DB_RestfulAPI_MqttInfo_Path, text3);

            }
            catch
            {

            }
        }

        /// <summary>
        /// For each file, blank text or any decrypt or parse failure leaves that service at a new
        /// default instance. The other services are not affected.
        /// </summary>
        public static void Initial_RestfulAPI_Endpoint()
        {
            DocksService.Docks1 = new Docks();
            SitemqttcertsService.Sitemqttcertses = new Sitemqttcerts();
            MqttinfoService.Mqttinfo1 = new Mqttinfo();
            DockconfsService.Dockconfses = new Dockconfs();

            string dockService = File.ReadAllText(DB_RestfulAPI_Dock_Path);
            if (string.IsNullOrWhiteSpace(dockService)==false)
            {
                try
                {
                    DocksService.Docks1 = System.Text.Json.JsonSerializer.Deserialize<Docks>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(dockService), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey), (System.Text.Json.JsonSerializerOptions?)null);
                }
                catch
                {
                    DocksService.Docks1 = new Docks();
                }
            }
            else
            {
                DocksService.Docks1 = new Docks();
            }
            string Sitemqttcertses = File.ReadAllText(DB_RestfulAPI_Sitemqttcer_Path);
            if (string.IsNullOrWhiteSpace(Sitemqttcertses) == false)
            {
                try
                {
                    SitemqttcertsService.Sitemqttcertses = System.Text.Json.JsonSerializer.Deserialize<Sitemqttcerts>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(Sitemqttcertses), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey), (System.Text.Json.JsonSerializerOptions?)null);
                }
                catch
                {
                    SitemqttcertsService.Sitemqttcertses = new Sitemqttcerts();
                }
            }
            else
            {
                SitemqttcertsService.Sitemqttcertses = new Sitemqttcerts();
            }
            string mqttinfoText = File.ReadAllText(DB_RestfulAPI_MqttInfo_Path);
            if (string.IsNullOrWhiteSpace(mqttinfoText) == false)
            {
                try
                {
                    MqttinfoService.Mqttinfo1 = System.Text.Json.JsonSerializer.Deserialize<Mqttinfo>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(mqttinfoText), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey), (System.Text.Json.JsonSerializerOptions?)null);
                }
                catch
                {
                    MqttinfoService.Mqttinfo1 = new Mqttinfo();
                }
            }
            else
            {
                MqttinfoService.Mqttinfo1 = new Mqttinfo();
            }
            string dockconfsText = File.ReadAllText(DB_RestfulAPI_Dockconf_Path);
            if (string.IsNullOrWhiteSpace(dockconfsText) == false)
            {
                try
                {
                    DockconfsService.Dockconfses = System.Text.Json.JsonSerializer.Deserialize<Dockconfs>(RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(dockconfsText), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey), (System.Text.Json.JsonSerializerOptions?)null);
                }
                catch
                {
                    DockconfsService.Dockconfses = new Dockconfs();
                }
            }
            else
            {
                DockconfsService.Dockconfses = new Dockconfs();
            }
        }

        public static bool IsDevelopment { get => false; }

        /// <summary>
        /// Deletes the folder recursively, then polls every 50 ms until it is gone, up to 10
        /// seconds (about 200 checks). Returns false on timeout or on any exception.
        /// </summary>
        public static bool Delet_FW_Folder(string folderName)
        {
            try
            {
                string filePath = Path.Combine(DB_FWFile_Path, folderName);
                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, true);
                }
                DateTime startTime = DateTime.Now;
                while (Directory.Exists(filePath))
                {
                    if ((DateTime.Now - startTime).TotalSeconds > 10)
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(50);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The first model seen for a UUID is stored and persisted. A later call with the same
        /// model does nothing, and one with a different model throws. The file is rewritten only
        /// when a new UUID is added.
        /// </summary>
        public static void Save_Debug_Check_Data(string uuid, string model)
        {
            Debug_Check_Data existingDock = SimulationDatabase.Debug_Check_Data1.FirstOrDefault(dock => dock.UUID == uuid);
            if (existingDock == null)
            {
                Debug_Check_Data newDock = new Debug_Check_Data()
                {
                    UUID = uuid,
                    Model = model
                };
                SimulationDatabase.Debug_Check_Data1.Add(newDock);
                string jsonStore = JsonConvert.SerializeObject(SimulationDatabase.Debug_Check_Data1, Formatting.Indented);
                File.WriteAllText(SimulationDatabase.Debug_File_Path, jsonStore);
            }
            else
            {
                if(existingDock.Model!=model)
                {
                    throw new Exception("Debug: UUID:"+uuid+ ",  Database Model:"+ existingDock.Model+ "Device Model:"+model);
                }
            }
        }
    }

}
