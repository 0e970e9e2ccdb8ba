using System.Text;
using ZallaTia.Models;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// One CSV row per device. row1 must list the fields in the header's column order.
    /// </summary>
    public class ExportDeviceListToCSV
    {
        public string DeviceName { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }

        public string FirmwareStatus { get; set; }
        public string SerialNo { get; set; }

        public string IOTMAC { get; set; }

        public string EthernetMAC { get; set; }

        public string USBDisabled { get; set; }

        public string DisplayDisabled { get; set; }
        public string AudioDisabled { get; set; }

        public string EthernetDisabled { get; set; }

        public string UUID { get; set; }

        public string BoundDate { get; set; }
        public static string WriteToCSVFilePrepare(List<ExportDeviceListToCSV> exportDeviceListToCSVs)
        {
            string headData1 = "\"Device Name\",\"Model\",\"Firmware Version\",\"Firmware Status\",\"Serial No.\",\"IOT MAC\",\"Ethernet MAC\",\"USB Disabled\",\"Display Disabled\",\"Audio Disabled\",\"Ethernet Disabled\",\"UUID\",\"Bound Date\"";

            StringBuilder csvBuilder = new StringBuilder();

            // ✅ 寫入標題
            csvBuilder.AppendLine(headData1);

            // ✅ 特殊情況：無資料，直接回傳空內容
            if (exportDeviceListToCSVs == null || exportDeviceListToCSVs.Count == 0)
            {
                // Null or empty input still yields the header line.
                return csvBuilder.ToString();
            }

            foreach (var device in exportDeviceListToCSVs)
            {
                var row1 = new string[]
                {
                    device.DeviceName,
                    device.Model,
                    device.FirmwareVersion,
                    device.FirmwareStatus,
                    device.SerialNo,
                    device.IOTMAC,
                    device.EthernetMAC,
                    device.USBDisabled,
                    device.DisplayDisabled,
                    device.AudioDisabled,
                    device.EthernetDisabled,
                    device.UUID,
                    device.BoundDate
                    
                };

                // Every field is quoted, so commas and line breaks inside values stay within one
                // field. Null and empty both become "".
                var line = string.Join(",", row1.Select(v => EscapeCSVField(v)).ToArray());
                // AppendLine uses Environment.NewLine, so the line ending depends on the platform.
                csvBuilder.AppendLine(line);
            }

            return csvBuilder.ToString();
        }

        private static string EscapeCSVField(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            var safe = value.Replace("\"", "\"\"");
            return $"\"{safe}\"";
        }
    }


    public class ExportDocksData
    {

        public Docks Docks_RestfulAPI { get; set; }

        public Sitemqttcerts Sitemqttcerts { get; set; }
        public Mqttinfo Mqttinfo { get; set; }

        public Dockconfs Dockconfs { get; set; }

        /// <summary>
        /// Starts as an empty list, while the other properties start null.
        /// </summary>
        public IList<SmartDockShared.Models.Dock> Docks_Realm { get; set; } = new List<SmartDockShared.Models.Dock>();
    }
}
