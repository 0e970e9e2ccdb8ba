using System.IO.Compression;
using SmartDockDeploymentApp.Utils;
using SmartDockShared.Models;

namespace RestfulMQTTFUs
{
    /// <summary>
    /// Collects the logs of docks into one folder on the desktop and zips it.
    /// </summary>
    public static class MQTTFUService
    {
        /// <summary>
        /// Reads the dock's error log over SNMP, one entry at a time, into
        /// &lt;Desktop&gt;/&lt;resultFolder&gt;/&lt;Model&gt;_&lt;SerialNo&gt;.csv, then zips the folder beside
        /// it and returns the zip's path. Each call zips every dock collected so far.
        /// </summary>
        public static async Task<string> GetLogsServerZipAsync(string resultFolder, Dock dock)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), resultFolder);
            Directory.CreateDirectory(folder);
            var lines = new List<string> { "Time stamp(ms),Error code,Module ID,Information" };
            int count = await ErrorLogHelper.GetDockErrorLogCount(dock.IPAddress);
            for (int i = 0; i < count; i++)
            {
                await ErrorLogHelper.SetDockErrorLogIndex(dock.IPAddress, i);
                string error = await ErrorLogHelper.GetDockErrorLog(dock.IPAddress);
                lines.Add(ErrorLogHelper.LineofLog(ErrorLogHelper.GetTimestemp(error).ToString(), ErrorLogHelper.GetErorrMsg(error), ErrorLogHelper.GetModule(error), ErrorLogHelper.GetInformation(error)));
            }
            File.WriteAllLines(Path.Combine(folder, dock.ModelName + "_" + dock.SerialNo + ".csv"), lines);

            string zipPath = folder + ".zip";
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(folder, zipPath);
            return zipPath;
        }
    }
}
