using System.Collections.Generic;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Utils
{
    public class CustomUpgradeClass
    {
        public DeviceModel? DeviceModel { get; set; }
        public string? Upgrade_Version { get; set; }
        public bool Silent_Mode { get; set; }
        public List<Dock>? Docks { get; set; }

        /// <summary>
        /// Docks starts as an empty list so callers can add docks without a null check.
        /// </summary>
        public CustomUpgradeClass()
        {
            Docks = new List<Dock>();
        }
    }
}
