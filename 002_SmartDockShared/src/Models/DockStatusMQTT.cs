using Newtonsoft.Json;
using RestfulAPI_SimDatabase;
using System;
using System.Collections.Generic;

namespace SmartDockShared.Models
{
    /// <summary>
    /// There are no JsonProperty names here. Newtonsoft matches names case-insensitively when
    /// reading, so lowercase keys still bind.
    /// </summary>
    public class DockStatusMQTT
    {
        public int Sender { get; set; }
        public string SessID { get; set; }
        /// <summary>
        /// Stays 0 when the message has no version field.
        /// </summary>
        public int Ver { get; set; } = 0;
        public List<DockStatusDataMQTT> Data { get; set; }
    }
    public class DockStatusDataMQTT
    {
        public string Addr { get; set; }
        public int MeshAddr { get; set; }
        public DockLinkStatus Dock { get; set; }
        public List<int> Usbas { get; set; }
        public List<UsbC_MQTT> Usbcs { get; set; }
        public List<int> Eths { get; set; }
        public List<int> EthsStatus { get; set; }
        public List<int> Audios { get; set; }
        public List<Hdmi_MQTT> Hdmis { get; set; }
        public List<Dp_MQTT> Dps { get; set; }
    }
    public class DockLinkStatus
    {
        public int  Link { get; set; } 
        public int PwrSt { get; set; } 
        public int PwrButEn { get; set; }  
        public List<string> Rdo { get; set; } 
    }
    public class UsbC_MQTT
    {
        public int St { get; set; }
        public List<string> Rdo { get; set; }
    }
    public class Hdmi_MQTT
    {
        public int St { get; set; }
        public Edid_MQTT Edid { get; set; }
    }
    public class Dp_MQTT
    {
        public int St { get; set; }
        public Edid_MQTT Edid { get; set; }

    }
    public class Edid_MQTT
    {
        public string Mfg { get; set; }
        public List<int> Res { get; set; }
        public DispAttr DispAttr { get; set; }
    }

    public class DispAttr
    {
        public int VFreqHz { get; set; }
    }

    /// <summary>
    /// Same envelope as DockStatusMQTT, but USB entries also carry portsense details of the
    /// attached device.
    /// </summary>
    public class UsbDeviceStatus
    {
        [JsonProperty("Sender")]
        public int Sender { get; set; }

        [JsonProperty("sessID")]
        public string SessID { get; set; }

        [JsonProperty("ver")]
        public int Ver { get; set; }

        [JsonProperty("data")]
        public List<USBDeviceData> Data { get; set; }
    }
    public class USBDeviceData
    {
        [JsonProperty("addr")]
        public string Addr { get; set; }

        [JsonProperty("meshAddr")]
        public int MeshAddr { get; set; }

        [JsonProperty("usbas")]
        public List<UsbPortInfo> Usbas { get; set; }

        [JsonProperty("usbcs")]
        public List<UsbTypeCInfo> Usbcs { get; set; }
    }
    public class UsbPortInfo
    {
        [JsonProperty("st")]
        public int St { get; set; }

        [JsonProperty("portsense")]
        public PortSenseDetail portsense { get; set; }
    }
    public class PortSenseDetail
    {
        [JsonProperty("vid")]
        public int vid { get; set; }

        [JsonProperty("pid")]
        public int pid { get; set; }

        [JsonProperty("cls")]
        public int cls { get; set; }

        [JsonProperty("mfg")]
        public string mfg { get; set; }

        [JsonProperty("prd")]
        public string prd { get; set; }
    }
    public class UsbTypeCInfo
    {
        [JsonProperty("st")]
        public int St { get; set; }

        [JsonProperty("rdo")]
        public List<string> Rdo { get; set; }

        [JsonProperty("portsense")]
        public PortSenseDetail portsense { get; set; }
    }
    /// <summary>
    /// The chart helpers compare Type exactly with "USB" and "USB-C". Any other value is left out
    /// of the per-type counts.
    /// </summary>
    public class Portsense_UI
    {
        public string Type { get; set; }
        public string VID { get; set; }
        public string PID { get; set; }
        public string CLS { get; set; }
        public string MFG_PRD { get; set; }
        public string PRD { get; set; }
        public string SN { get; set; }
    }
    public static class Portsense_UI_Helper
    {
        //Retrieve VID and PID data for a specific portsense_UIs.
        public static void FindVIDPIDData(int vid, int pid, out string vidStr, out string pidStr)
        {
            // Both stay "Unknown" when the table is empty or the vendor is not found. A known
            // vendor with an unknown product gives the vendor name and "Unknown" for the product.
            vidStr = "Unknown";
            pidStr = "Unknown";

            if (SimulationDatabase.USB_VID_PID_Dict == null || SimulationDatabase.USB_VID_PID_Dict.Count == 0) return;

            // An exception keeps whatever was assigned before it was thrown.
            try
            {
                if (SimulationDatabase.USB_VID_PID_Dict.TryGetValue(vid, out var vendor))
                {
                    vidStr = vendor.Name;

                    if (vendor.ProductsDict.TryGetValue(pid, out var product))
                    {
                        pidStr = product.Name;
                    }
                }
            }
            catch
            {

            }
            
        }

        // Get Top-5 data for CLS
        public static (float[,] values, string[] labels) GetTop5ClsValues(List<Portsense_UI> portsense_UIs)
        {
            // USBC:USB per cls pair
            float[,] cls_pair_data = new float[5, 2];
            // ClsStr data
            string[] class_string_data = new string[5];

            // Only USB and USB-C entries count toward Total, so a class made only of other types
            // ranks with zero. Example: class "09" with 2 USB and 1 USB-C gives Total 3 and the
            // row [1, 2]. Ties keep first-seen order because OrderByDescending is stable. A null
            // list throws.
            var top5FromQuery = portsense_UIs
               .GroupBy(x => x.CLS)
               .Select(g => new
               {
                   CLS = g.Key,
                   // Count data with Type=="USB"
                   USB = g.Count(x => x.Type == "USB"),
                   // Count data with Type=="USB-C"
                   USBC = g.Count(x => x.Type == "USB-C"),
                   Total = g.Count(x => x.Type == "USB") + g.Count(x => x.Type == "USB-C")
               })
               .OrderByDescending(x => x.Total)
               .Take(5)
               .ToList();

            // Mapping to float[,] and string[]
            for (int i = 0; i < top5FromQuery.Count; i++)
            {
                // Column 0 is USB-C and column 1 is USB. With fewer than five classes, the
                // remaining rows stay 0 and their labels null.
                class_string_data[i] = top5FromQuery[i].CLS;
                cls_pair_data[i, 1] = top5FromQuery[i].USB;
                cls_pair_data[i, 0] = top5FromQuery[i].USBC;
            }

            return (cls_pair_data, class_string_data);

        }

        // Get Top-10 data (Top-10 for VID, and Top-5 for CLS in every VID)
        public static (float[,] values, string[,] labels) GetTop10ClsValues(List<Portsense_UI> portsense_UIs)
        {
            // Vendors rank by all of their entries, whatever the Type.
            var top10FromQuery = portsense_UIs
                                .GroupBy(x => x.VID)
                                .Select(g => new
                                {
                                    VID = g.Key,
                                    Group = g,
                                    Total = g.Count()
                                })
                                .OrderByDescending(x => x.Total)
                                .Take(10)
                                .ToList();

            // Row i is the i-th vendor and column j is its j-th most common class. Unused cells
            // stay 0 with a null label.
            float[,] values = new float[10, 5];
            string[,] labels = new string[10, 5];

            for (int i = 0; i < top10FromQuery.Count; i++)
            {
                var innerList = top10FromQuery[i].Group
                        .GroupBy(x => x.CLS)
                        .Select(g => new
                        {
                            CLS = g.Key,
                            Count = g.Count()
                        })
                        .OrderByDescending(x => x.Count)
                        .Take(5)
                        .ToList();

                for (int j = 0; j < innerList.Count; j++)
                {
                    values[i,j] = innerList[j].Count;
                    labels[i,j] = innerList[j].CLS;
                }
            }

            return (values, labels);
        }
        public static (float[,] values, string[] labels) GetTop10VendorUSBValues(List<Portsense_UI> portsense_UIs)
        {
            // Total counts every entry, so USB plus USB-C can be less than it. Example: 3 USB, 1
            // USB-C and 1 other give Total 5 and the row [1, 3].
            var top10FromQuery = portsense_UIs
                        .GroupBy(x => x.VID)
                        .Select(g => new
                        {
                            VID = g.Key,
                            // Count data with Type=="USB"
                            USB = g.Count(x => x.Type == "USB"),
                            // Count data with Type=="USB-C"
                            USBC = g.Count(x => x.Type == "USB-C"),
                            Total = g.Count()
                        })
                        .OrderByDescending(x => x.Total)
                        .Take(10)
                        .ToList();

            // Up to ten rows; unused rows stay 0 with null labels. Column 0 is USB-C and column 1
            // is USB, as in GetTop5ClsValues.
            float[,] values = new float[10, 2];
            string[] labels = new string[10];

            for (int i = 0; i < top10FromQuery.Count; i++)
            {
                labels[i] =  top10FromQuery[i].VID;
                values[i,1] = top10FromQuery[i].USB;
                values[i,0] = top10FromQuery[i].USBC;

            }

            return (values, labels);
        }
    }
}
