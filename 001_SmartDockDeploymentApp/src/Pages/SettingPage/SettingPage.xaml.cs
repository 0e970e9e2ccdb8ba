using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Setting;

namespace SmartDockDeploymentApp.Pages.SettingPage;

/// <summary>
/// The settings page; MauiProgram registers it, so Shell injects its view model.
/// Its view model's tab messages are taken here.
/// </summary>
public partial class SettingPage : ContentPage
{
    public SettingPage(SettingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        Loaded += (sender, e) => viewModel.Loaded();

        NavigateWithRecovery.Subscribe<SettingViewModel>(this, "NavigateToHome", "//Home", "Home");
        NavigateWithRecovery.Subscribe<SettingViewModel>(this, "NavigateToDashboard", "//DashboardPage", "DashboardPage");
        NavigateWithRecovery.Subscribe<SettingViewModel>(this, "NavigateToFWUpgradePage", "//FWUpgradePage", "FWUpgradePage");
        NavigateWithRecovery.Subscribe<SettingViewModel>(this, "NavigateToOSDPage", "//OSDPage", "OSDPage");
    }
}
