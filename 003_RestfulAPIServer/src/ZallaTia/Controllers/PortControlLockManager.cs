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
        private static readonly object _busyLock = new();

        public static bool IsBusy { get; set; } = false;
        public static bool IsDeviceBusy(string id)
        {
            return _activeDeviceControls.ContainsKey(id);
        }

        public static bool AcquireDevice(string id)
        {
            // Acquiring an ID that is already held fails and returns false, so two requests for one
            // device cannot both hold it.
            return _activeDeviceControls.TryAdd(id, true);
        }

        /// <summary>
        /// Sets IsBusy and returns true only when it was clear, so two requests cannot both take
        /// every dock.
        /// </summary>
        public static bool TryMarkBusy()
        {
            lock (_busyLock)
            {
                if (IsBusy) return false;
                IsBusy = true;
                return true;
            }
        }

        public static void ReleaseDevice(string id)
        {
            // Releasing an ID that is not held does nothing.
            _activeDeviceControls.TryRemove(id, out _);
        }
    }
}
