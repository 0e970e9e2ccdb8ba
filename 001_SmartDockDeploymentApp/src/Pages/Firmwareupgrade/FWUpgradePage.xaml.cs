using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

/// <summary>
/// The firmware upgrade page. It binds the shared App.FWUpgradeViewModel1 (the one the other view
/// models read; its constructor subscribes the broker's and the Expo API's events, so a second
/// instance would handle them twice) and takes its view model's tab messages.
/// </summary>
public partial class FWUpgradePage : ContentPage
{
    public FWUpgradePage()
    {
        InitializeComponent();
        var viewModel = App.FWUpgradeViewModel1 ??= new FWUpgradeViewModel();
        BindingContext = viewModel;
        Loaded += (sender, e) => viewModel.Loaded();

        NavigateWithRecovery.Subscribe<FWUpgradeViewModel>(this, "NavigateToHome", "//Home", "Home");
        NavigateWithRecovery.Subscribe<FWUpgradeViewModel>(this, "NavigateToDashboard", "//DashboardPage", "DashboardPage");
        NavigateWithRecovery.Subscribe<FWUpgradeViewModel>(this, "NavigateToSettingPage", "//SettingPage", "SettingPage");
        NavigateWithRecovery.Subscribe<FWUpgradeViewModel>(this, "NavigateToOSDPage", "//OSDPage", "OSDPage");
    }
}
