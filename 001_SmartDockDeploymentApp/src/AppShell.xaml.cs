using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockDeploymentApp.Pages.SettingPage;


namespace SmartDockDeploymentApp;
public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Brand settings decide whether the window title shows the app name. Otherwise the title
        // stays empty.
        if (BrandManager.IsShowFormTitle())
        {
            Title = AppInfo.Current.Name;
        }
        else
        {
            Title = "";
        }
        // These route names are the strings used for navigation. "Home" resolves to DevicesPage,
        // matching the Device tab's Route in the Shell markup.
        Routing.RegisterRoute("WelcomePage", typeof(WelcomePage));
        Routing.RegisterRoute("StartPage", typeof(StartPage));
        Routing.RegisterRoute("IPRangePage", typeof(IPRangePage));
        Routing.RegisterRoute("AutoScanningPage", typeof(AutoScanningPage));
        Routing.RegisterRoute("Home", typeof(DevicesPage));
        Routing.RegisterRoute("FWUpgradePage", typeof(FWUpgradePage));
        Routing.RegisterRoute("FWUDDetailPage", typeof(FWUDDetailPage));
        Routing.RegisterRoute("SilentModeSelect", typeof(SilentModeSelect));
        Routing.RegisterRoute("SettingPage", typeof(SettingPage));
        Routing.RegisterRoute("DashboardPage", typeof(DashboardPage));
        Routing.RegisterRoute("OSDPage", typeof(OSDPage));
        Routing.RegisterRoute(nameof(LoadingPage), typeof(LoadingPage));
    }
}
