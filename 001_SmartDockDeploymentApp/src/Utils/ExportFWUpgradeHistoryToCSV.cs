using System.Text;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

namespace SmartDockDeploymentApp.Utils
{
    public class ExportFWUpgradeHistoryToCSV
    {
        public string Time { get; set; }
        public string FW_Version { get; set; }
        public string DeviceNumber { get; set; }
        public string TaskStatus { get; set; }
        public string DeviceName { get; set; }
        public string DeviceStatus { get; set; }
        /// <summary>
        /// Each task row is followed by its device rows. Task rows leave the last two columns empty
        /// and device rows the first four, so a task with 2 devices gives 3 lines.
        /// </summary>
        public static string WriteToCSVFilePrepare(List<Task_of_FWUG> tasks)
        {
            string headData1 = "\"Time\",\"FW Version\",\"Device Number\",\"Task Status\",\"Device Name\",\"Device Status\"";

            StringBuilder csvBuilder = new StringBuilder();

            // ✅ 寫入標題
            csvBuilder.AppendLine(headData1);

            // ✅ 特殊情況：無資料，直接回傳空內容
            if (tasks == null || tasks.Count == 0)
            {
                // Null or empty input still yields the header line.
                return csvBuilder.ToString();
            }

            foreach (var task in tasks)
            {
                // ✅ 任務列
                var taskRow = new string[]
                {
            task.Time ?? "",
            task.FW_Version ?? "",
            task.DeviceNumber ?? "",
            task.Status ?? "",
            "", // 設備名稱空
            ""  // 設備狀態空
                };
                // Null values become "" before escaping. Every field is quoted, with inner quotes
                // doubled.
                csvBuilder.AppendLine(string.Join(",", taskRow.Select(v => EscapeCSVField(v))));

                // ✅ 設備列（同一任務下）
                if (task.FW_Upgeade_UI_List != null && task.FW_Upgeade_UI_List.Count > 0)
                {
                    foreach (var item in task.FW_Upgeade_UI_List)
                    {
                        var deviceRow = new string[]
                        {
                    "", // Time
                    "", // FW Version
                    "", // DeviceNumber
                    "", // TaskStatus
                    item.DeviceName ?? "",
                    item.Status ?? ""
                        };
                        csvBuilder.AppendLine(string.Join(",", deviceRow.Select(v => EscapeCSVField(v))));
                    }
                }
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
}
