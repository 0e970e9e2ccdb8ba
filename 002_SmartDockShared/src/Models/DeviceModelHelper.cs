using Lextm.SharpSnmpLib;
using RestfulAPI_Server.Utils;
using MQTTnet;
using Newtonsoft.Json;
using RestfulAPI_SimDatabase;
using SmartDockShared.Http.Request;
using SmartDockShared.Snmp;
using System.Collections.Generic;

namespace SmartDockShared.Models
{
    public class DeviceModelHelper
    {
        public static Dictionary<string, string>ChipNameofReport;
        public static Dictionary<string, string>ChipNameofBinFile;
        
        public static bool UnlockedLimit=false;
        public static string BrandName;
      
        /// <summary>
        /// This holds 1 until a licence is loaded, then takes the licence's DockMOQ.
        /// </summary>
        public static int Minimun_Device_Capacity = 1;
        public static List<DeviceModel> Enable_Model;
        public static bool LicenseKeyEnable = false;
      
        /// <summary>
        /// Both Get_Site_From_Model and GetModelFromSite depend on this prefix. Changing it changes
        /// every site name produced and parsed.
        /// </summary>
        public static string SiteID_Word = "SiteID_";
        public static bool SystemConfigInitial(string systemCFGString)
        {
            try
            {
                // The licence text is decrypted with the licence public key and then deserialised.
                // Any failure in either step, or in applying the result, is caught, and the method
                // returns false.
                System_Config system_Config = JsonConvert.DeserializeObject<System_Config>(RSA_Manager.RSADecryptWithPublicKey(systemCFGString, SimulationDatabase.Public_Key_Pem_For_License));
                SetSystemConfigToSystem(system_Config);
            }
            catch (System.Exception)
            {
                return false;
            }            
            return true;
        }
        /// <summary>
        /// Fields are assigned in order. An exception partway through, such as an unknown model
        /// name or a null list, leaves the earlier static fields already replaced.
        /// </summary>
        private static void SetSystemConfigToSystem(System_Config system_Config1)
        {
            BrandName = system_Config1.BrandName;
            Enable_Model = new List<DeviceModel>();
            // Each name goes through Get_DeviceModel_From_String, so one unrecognised model name
            // makes the whole load fail.
            foreach (var model in system_Config1.Enable_Model) { 
                Enable_Model.Add(Get_DeviceModel_From_String(model));
            }
            LicenseKeyEnable = system_Config1.LicenseKeyEnable;
            UnlockedLimit = system_Config1.UnlockedLimit;
            Minimun_Device_Capacity = system_Config1.DockMOQ;
            // This replaces the community string list rather than adding to it, so only the
            // licence's SW entries remain.
            SnmpManager.CommunityStrings = new List<OctetString>();
            foreach (var sw in system_Config1.SW) {
                SnmpManager.CommunityStrings.Add(new OctetString(sw));
            }
           

        }

        
        /// <summary>
        /// Unknown gets an empty DockPortNums. Any model without a case here throws
        /// NotImplementedException, so a new enum member needs an entry.
        /// </summary>
        public static DockPortNums GetDockPortNumsByModel(DeviceModel model)
        {
            switch (model)
            {
                case DeviceModel.Unknown:
                    return new DockPortNums();
                case DeviceModel.C31SMARTDOCKPD:
                case DeviceModel.DUD8070: 
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 3,
                        numUSBTypeCs = 1
                    };
                case DeviceModel.DUD8380D1:
                case DeviceModel._901915DM:                
                case DeviceModel.DUD8385:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 2,
                        numUSBTypeAs = 5,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.DUD8390R1:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.DBD8400L1:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 0,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.DUD9130R1:    // For SD9000-P.
                case DeviceModel.SD9000P:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 3,
                        numUSBTypeCs = 3
                    };
                case DeviceModel.CAINTGDUAL4KDOCPD:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 2,
                        numUSBTypeAs = 5,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.C31INTGTRI4KDOCPD:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.TB4INTGDUAL4KDOCPD:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 0,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2
                    };
                case DeviceModel._194N_USBC_SMARTDOCK:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 2,
                        numUSBTypeAs = 5,
                        numUSBTypeCs = 2
                    };
                case DeviceModel.DS1202_PRO:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 4, 
                        numUSBTypeCs = 2
                    };
                case DeviceModel.TUC_DS2:
                    return new DockPortNums()
                    {
                        numAudios = 1,
                        numEthernets = 1,
                        numDPs = 2,
                        numHDMIs = 1,
                        numUSBTypeAs = 4,
                        numUSBTypeCs = 2
                    };
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Each flag says whether that chip's firmware file applies to the model. Unlisted models,
        /// including DUD9130R1 and Unknown, get every flag false.
        /// </summary>
        public static void Get_FW_Bin_Detail(DeviceModel deviceModel, out bool isMCU_Visble, out bool isDisplay_Visble, out bool isPD_Visble, out bool isUSBHub1_Visble, out bool isUSBHub2_Visble, out bool isUSBHub3_Visble)
        {
            switch (deviceModel)
            {
                case DeviceModel.DUD8380D1:
                case DeviceModel.CAINTGDUAL4KDOCPD:
                case DeviceModel._194N_USBC_SMARTDOCK:
                case DeviceModel._901915DM:
                case DeviceModel.DUD8385:
                    isMCU_Visble = true;
                    isDisplay_Visble = false;
                    isPD_Visble = true;
                    isUSBHub1_Visble = true;
                    isUSBHub2_Visble = true;
                    isUSBHub3_Visble = true;
                    break;
                case DeviceModel.DUD8390R1:
                case DeviceModel.C31INTGTRI4KDOCPD:
                case DeviceModel.DS1202_PRO:
                case DeviceModel.TUC_DS2: 
                    isMCU_Visble = true;
                    isDisplay_Visble = true;
                    isPD_Visble = true;
                    isUSBHub1_Visble = true;
                    isUSBHub2_Visble = true;
                    isUSBHub3_Visble = true;
                    break;
                case DeviceModel.DBD8400L1:
                case DeviceModel.TB4INTGDUAL4KDOCPD:                
                    isMCU_Visble = true;
                    isDisplay_Visble = false;
                    isPD_Visble = true;
                    isUSBHub1_Visble = false;
                    isUSBHub2_Visble = false;
                    isUSBHub3_Visble = false;
                    break;
                case DeviceModel.SD9000P:                    
                    isMCU_Visble = true;
                    isDisplay_Visble = true;
                    isPD_Visble = true;
                    isUSBHub1_Visble = true;
                    isUSBHub2_Visble = true;
                    isUSBHub3_Visble = true;
                    break;
                default:
                    isMCU_Visble = false;
                    isDisplay_Visble = false;
                    isPD_Visble = false;
                    isUSBHub1_Visble = false;
                    isUSBHub2_Visble = false;
                    isUSBHub3_Visble = false;
                    break;
            }
        }
        /// <summary>
        /// The default is true, so Unknown and any unlisted model count as controllable. Only
        /// DBD8400L1 and TB4INTGDUAL4KDOCPD return false.
        /// </summary>
        public static bool Is_Model_Can_Be_Control(DeviceModel deviceModel)
        {
            switch (deviceModel)
            {                
                case DeviceModel.DUD8380D1:
                case DeviceModel.CAINTGDUAL4KDOCPD:
                case DeviceModel._194N_USBC_SMARTDOCK:
                case DeviceModel._901915DM:
                case DeviceModel.DUD8385:
                    return true;
                case DeviceModel.DUD8390R1:
                case DeviceModel.C31INTGTRI4KDOCPD:
                case DeviceModel.DS1202_PRO:
                case DeviceModel.TUC_DS2:
                    return true;
                case DeviceModel.DBD8400L1:
                case DeviceModel.TB4INTGDUAL4KDOCPD:
                    return false;
                default:
                    return true;
            }
        }
        /// <summary>
        /// Example: "DUD8385" becomes "SiteID_DUD8385". GetModelFromSite reverses this, so pass the
        /// real name from Get_DeviceModelRealName.
        /// </summary>
        public static string Get_Site_From_Model(string model)
        {
            return SiteID_Word + model;
        }
        /// <summary>
        /// Replace removes every occurrence of the prefix. For example,
        /// "SiteID_194N-USBC-SMARTDOCK" becomes "194N-USBC-SMARTDOCK" and then
        /// _194N_USBC_SMARTDOCK.
        /// </summary>
        public DeviceModel GetModelFromSite(string _site) => Get_DeviceModel_From_String(_site.Replace(SiteID_Word, ""));
        /// <summary>
        /// Enum member names cannot contain hyphens or start with a digit, so these four models are
        /// given their real names by hand. This list must stay in step with
        /// Get_DeviceModel_From_String.
        /// </summary>
        public static string Get_DeviceModelRealName(DeviceModel deviceModel)
        {
            if (deviceModel==DeviceModel._194N_USBC_SMARTDOCK) {
                return "194N-USBC-SMARTDOCK";
            }
            if (deviceModel == DeviceModel._901915DM)
            {
                return "901915DM";
            }
            if (deviceModel == DeviceModel.DS1202_PRO)
            {
                return "DS1202-PRO";
            }
            if (deviceModel == DeviceModel.TUC_DS2)
            {
                return "TUC-DS2";
            }
            return deviceModel.ToString();
        }
        public static DeviceModel Get_DeviceModel_From_String(string deviceModel)
        {
            if (deviceModel == "194N-USBC-SMARTDOCK")
            {
                return DeviceModel._194N_USBC_SMARTDOCK;
            }
            if (deviceModel == "901915DM")
            {
                return DeviceModel._901915DM;
            }
            if (deviceModel == "DS1202-PRO")
            {
                return DeviceModel.DS1202_PRO;
            }
            if (deviceModel == "TUC-DS2")
            {
                return DeviceModel.TUC_DS2;
            }
            // Enum.Parse is case-sensitive and throws on null or on unknown names. It also accepts
            // numeric strings, so "3" yields value 3 even if no member has that value. The enum
            // spellings, such as "_194N_USBC_SMARTDOCK", parse here as well.
            return (DeviceModel)System.Enum.Parse(typeof(DeviceModel), deviceModel);
        }
       

        /// <summary>
        /// An unparseable model string throws before the switch is reached. A model that parses but
        /// is not listed returns 0.
        /// </summary>
        public static int FWUpdateDuration(string model)
        {
            switch (Get_DeviceModel_From_String(model))
            {

                case DeviceModel.DUD8380D1:
                case DeviceModel.CAINTGDUAL4KDOCPD:
                case DeviceModel._194N_USBC_SMARTDOCK:
                case DeviceModel._901915DM:
                case DeviceModel.DUD8385:
                    return  180;
                case DeviceModel.DUD8390R1:
                case DeviceModel.C31INTGTRI4KDOCPD:
                case DeviceModel.DS1202_PRO:
                case DeviceModel.TUC_DS2:
                    return  300;
                case DeviceModel.DBD8400L1:
                case DeviceModel.TB4INTGDUAL4KDOCPD:
                    return 120;
                case DeviceModel.DUD9130R1:
                case DeviceModel.SD9000P:
                    return 300;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// As with FWUpdateDuration, a bad model string throws, while an unlisted model returns
        /// false.
        /// </summary>
        public static bool IsHasErrorLog(string model)
        {
            switch (Get_DeviceModel_From_String(model))
            {
                case DeviceModel.DUD8380D1:
                case DeviceModel.CAINTGDUAL4KDOCPD:
                case DeviceModel._194N_USBC_SMARTDOCK:
                case DeviceModel._901915DM:
                case DeviceModel.DUD8385:
                    return true;
                case DeviceModel.DUD8390R1:
                case DeviceModel.C31INTGTRI4KDOCPD:
                case DeviceModel.DS1202_PRO:
                case DeviceModel.TUC_DS2:
                    return true;
                case DeviceModel.DBD8400L1:
                case DeviceModel.TB4INTGDUAL4KDOCPD:
                    return false;
                case DeviceModel.DUD9130R1:
                case DeviceModel.SD9000P:
                    return true;
                default:
                    return false;
            }
        }        

    }
    public class Chip_Version
    {
        public string MCU;
        public string Display;
        public string PD;
        public string USB1;
        public string USB2;
        public string USB3;

        /// <summary>
        /// Fields start as empty strings rather than null, so chips the dock never reports read as
        /// "".
        /// </summary>
        public Chip_Version()
        {
            MCU = "";
            Display = "";
            PD = "";
            USB1 = "";
            USB2 = "";
            USB3 = "";
        }
        /// <summary>
        /// This JSON maps chip names found in version reports to Chip_Version fields. Several keys
        /// share a field, for example VL822-Q7 and VL822-Q7a both map to USB2. SessID and MAddr map
        /// to report keys, not chip fields.
        /// </summary>
        public static string ReportVersionSetting = "{\r\n" +
                "  \"ChipReportSetting\": \r\n" +
                "    {\r\n" +
                "      \"SessID\": \"sessID\",\r\n" +
                "      \"MAddr\": \"meshAddr\",\r\n" +
                "      \"MCU\": \"MCU\",     \r\n" +
                "      \"RTD2188\": \"Display\",\r\n" +
                "      \"VL108\": \"PD\",\r\n" +
                "      \"PD+USB HUB\": \"PD\",\r\n" +
                "      \"VL822-Q8\": \"USB1\",\r\n" +
                "      \"VL822-Q7\": \"USB2\",\r\n" +
                "      \"VL822-Q7a\": \"USB2\",\r\n" +
                "      \"VL817\": \"USB3\",\r\n" +
                "      \"VL822-Q7b\": \"USB3\"\r\n" +
                "      }\r\n" +
                "}";

        /// <summary>
        /// This is the same mapping keyed by the chip names used for firmware files, which are
        /// written without hyphens, for example VL822Q8 maps to USB1.
        /// </summary>
        public static string ChipNameForBinfile = "{\r\n" +
                "  \"ChipNameForChip\": {\r\n" +
                "    \"M467\": \"MCU\",\r\n" +
                "    \"RTD2188\": \"Display\",\r\n" +
                "    \"VL108\": \"PD\",\r\n" +
                "    \"HX3PD\": \"PD\",\r\n" +
                "    \"VL822Q8\": \"USB1\",\r\n" +
                "    \"VL822Q7\": \"USB2\",\r\n" +
                "    \"VL822Q7a\": \"USB2\",\r\n" +
                "    \"VL817Q7\": \"USB3\",\r\n" +
                "    \"VL822Q7b\": \"USB3\"\r\n" +
                "  }\r\n" +
                "}"; 
    }

    /// <summary>
    /// This is the shape of the decrypted licence JSON. A missing Enable_Model or SW key leaves its
    /// list null, which makes SetSystemConfigToSystem throw and the load fail.
    /// </summary>
    public class System_Config
    {        
        public string BrandName { get; set; }
       
        public List<string> Enable_Model { get; set; }
        /// <summary>
        /// Each entry becomes one SNMP community string in SnmpManager.CommunityStrings.
        /// </summary>
        public List<string> SW { get; set; }
        public bool LicenseKeyEnable { get; set; }
        public bool UnlockedLimit { get; set; }
        /// <summary>
        /// This is copied into Minimun_Device_Capacity.
        /// </summary>
        public int DockMOQ { get; set; }
    }
}
