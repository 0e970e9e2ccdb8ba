using System.Text.Json;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Under default System.Text.Json options, names match JSON keys case-sensitively, so these
    /// lowercase names must match exactly.
    /// </summary>
    public struct DeviceQRCode
    {
        public string model { get; set; }
        public string uuid { get; set; }
    }
}
