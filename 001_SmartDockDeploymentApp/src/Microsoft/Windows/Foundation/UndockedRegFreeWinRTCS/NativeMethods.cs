using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling stops the runtime from probing A or W suffixed export names.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
