using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.OSD;

namespace SmartDockDeploymentApp.Pages.OSD;

/// <summary>
/// The OSD task page. It is not registered with MauiProgram: it binds the shared OSDViewModel,
/// whose constructor stores itself in App.OSDViewModel1. Its tab messages are taken here.
/// </summary>
public partial class OSDPage : ContentPage
{
    public OSDPage()
    {
        InitializeComponent();
        var viewModel = App.OSDViewModel1 ?? new OSDViewModel();
        BindingContext = viewModel;
        Loaded += (sender, e) => viewModel.Loadede();

        NavigateWithRecovery.Subscribe<OSDViewModel>(this, "NavigateToHome", "//Home", "Home");
        NavigateWithRecovery.Subscribe<OSDViewModel>(this, "NavigateToDashboard", "//DashboardPage", "DashboardPage");
        NavigateWithRecovery.Subscribe<OSDViewModel>(this, "NavigateToFWUpgradePage", "//FWUpgradePage", "FWUpgradePage");
        NavigateWithRecovery.Subscribe<OSDViewModel>(this, "NavigateToSettingPage", "//SettingPage", "SettingPage");
    }
}
