using System.Net;

namespace SmartDockShared.Models
{
    /// <summary>
    /// Every member starts null until a caller sets it.
    /// </summary>
    internal class AddDeviceInfo
    {
        public IPAddress IPAddress { get; set; } = null;
        public string DeviceKey { get; set; } = null;
        public Dock Dock { get; set; } = null;
    }
}
