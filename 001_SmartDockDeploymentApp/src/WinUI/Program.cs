using System;
using System.Runtime.InteropServices;
using WinRT;
using Microsoft.UI.Xaml;

namespace SmartDockDeploymentApp.WinUI;

public static class Program
{
    // As defined in Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap
    // Don't link as it is conditional depending on tooling used
    [DllImport("Microsoft.ui.xaml.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    static void Main(string[] args)
    {
        // ---- Single-instance lock ----
        var mutexName = "Local\\" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "_SingleInstance";
        // "Local\" scopes the name to the current session, so instances in other sessions are not
        // blocked. The name is per assembly.
        singleInstanceMutex = new System.Threading.Mutex(true, mutexName, out bool isNewInstance);

        // Returns before any XAML start-up, so a second launch opens no window.
        if (!isNewInstance)
        {
            // Another instance is already running — exit silently.
            return;
        }
        // ---- End single-instance lock ----

        XamlCheckProcessRequirements();

        // From XamlApplication.cs
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // Installs the dispatcher synchronization context, so awaits in the app resume on the UI
        // thread.
        global::Microsoft.UI.Xaml.Application.Start((p) =>
        {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
            global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }

    /// <summary>
    /// Kept in a static field so the owned mutex lives as long as the process. A local could be
    /// collected and release the lock.
    /// </summary>
    private static System.Threading.Mutex? singleInstanceMutex;
}
