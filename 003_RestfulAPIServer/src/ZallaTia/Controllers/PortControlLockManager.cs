using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace ZallaTia.Controllers
{
    /// <summary>
    /// Tracks device IDs that are under control. A device counts as busy when its key is present;
    /// the stored bool is never read.
    /// </summary>
    public static class PortControlLockManager
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _activeDeviceControls = new();

        public static bool IsBusy { get; set; } = false;
        public static bool IsDeviceBusy(string id)
        {
            return _activeDeviceControls.ContainsKey(id);
        }

        public static void AcquireDevice(string id)
        {
            // Acquiring an ID that is already held does nothing; it neither blocks nor reports the
            // conflict.
            _activeDeviceControls.TryAdd(id, true);
        }

        public static void ReleaseDevice(string id)
        {
            // Releasing an ID that is not held does nothing.
            _activeDeviceControls.TryRemove(id, out _);
        }
    }
}
