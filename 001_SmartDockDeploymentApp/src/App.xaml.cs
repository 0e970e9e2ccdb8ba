using System.Net.Sockets;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockDeploymentApp.ViewModels.OSD;

namespace SmartDockDeploymentApp;

public partial class App : Microsoft.Maui.Controls.Application
{
    public static LocalizationManager LocManager = new LocalizationManager();
    public static FWUpgradeViewModel FWUpgradeViewModel1;
    public static DevicesViewModel DeviceViewModel1;
    public static OSDViewModel OSDViewModel1;

    /// <summary>
    /// Starts out completed, so code that awaits it before the gate is assigned, or after the
    /// constructor failed early, does not block.
    /// </summary>
    public static Task StartupTask = Task.CompletedTask;
    public static string StartupError = "";

    /// <summary>簡易啟動 log</summary>
    public static void StartupLog(string message)
    {
        // Logging failures are swallowed so that a missing or locked log file cannot break
        // startup.
        try
        {
            var p = Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory;
            System.IO.File.AppendAllText(System.IO.Path.Combine(p, "startup_error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
        }
        catch { }
    }

    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public App(IServiceProvider provider, RestfulAPI_Server.WebAppHost webAppHost)
    {
        try
        {
        InitializeComponent();
        // Runs before the Shell is resolved, because AppShell reads brand settings in its
        // constructor.
        RestfulAPI_SimDatabase.SimulationDatabase.BrandInitialSuccess = BrandManagerNS.BrandManager.InitialBrandManager();
        // Pages and view models read the brand's wording when they are made; WelcomePage fills it again.
        UserInterfaceFunction.WelcomPageWording1 = Newtonsoft.Json.JsonConvert.DeserializeObject<WelcomPageWording>(BrandManagerNS.BrandManager.Get_WelcomPageWording());
        Utils.NetworkDiagnosticHelper.Initial();
        var appDir = System.IO.Path.Combine(FileSystem.Current.AppDataDirectory, AppInfo.Current.Name);
        LocManager.ReadLanguageFromDatabase(appDir);
        LocManager.LoadCulture(LocManager.CurrentCulture);
        SmartDockShared.Utils.LanguageManagerShared.Initialize(LocManager.CurrentCulture);

        RestfulAPI_SimDatabase.SimulationDatabase.GetSiteIDEvent1 += SmartDockShared.Models.DeviceModelHelper.Get_Site_From_Model;
        RestfulAPI_SimDatabase.SimulationDatabase.SiteID_Word = SmartDockShared.Models.DeviceModelHelper.SiteID_Word;
        RestfulAPI_Server.WebAppHost.WebAppHost_Interface = webAppHost;
        MainPage = provider.GetService<AppShell>() as Page;  // 在 database init 之前 build Shell subtree
        // 啟 background 重 init（async, await off main thread），完成後 signal source 供 UI codebehind await
        var startupGate = new TaskCompletionSource();
        // The gate completes in the finally block, so awaiters always resume. A failure shows up
        // in StartupError, never as a faulted task.
        StartupTask = startupGate.Task;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Database init runs on a worker thread. The SDK step starts only after it
                // finishes and is skipped if it throws.
                await Task.Run(() => RestfulAPI_SimDatabase.SimulationDatabase.Initialize(appDir));
                await SmartDockShared.SmartDockSDK.Instance.Initialize(appDir);
            }
            catch (Exception ex)
            {
                StartupError = ex.ToString();
                StartupLog("Startup initialize failed. " + ex);
            }
            finally { startupGate.TrySetResult(); }
        });
        }
        catch (Exception ex)
        {
            StartupError = ex.ToString();
            StartupLog("App constructor failed. " + ex);
        }
    }
    /// <summary>
    /// Only Windows gets a real check. Every other platform reports false.
    /// </summary>
    private bool IsAppAlreadyRunning()
    {
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // 在 Windows 上檢查程序是否已執行
            return IsAppRunningOnWindows();
        }
        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            // 在 macOS 上檢查程序是否已執行
            return IsAppRunningOnMac();
        }
        return false;
    }
    private bool IsAppRunningOnWindows()
    {
        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();

        var processes = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);

        // Counts only processes whose executable path matches this one, including the current
        // process, so a count above one means another instance. Processes whose module cannot be
        // read are not counted.
        if (processes.Length > 1)
        {
            int count = 0;
            foreach (var process in processes)
            {
                try
                {
                    if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                    {
                        count++;
                    }
                }
                catch { }
            }
            return count > 1;
        }
        else
        {
            return false;

        }
    }
    private bool IsAppRunningOnMac()
    {
        return false;
    }
}
