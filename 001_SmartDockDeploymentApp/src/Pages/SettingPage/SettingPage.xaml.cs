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

        Subscribe("NavigateToHome", "//Home", "Home");
        Subscribe("NavigateToDashboard", "//DashboardPage", "DashboardPage");
        Subscribe("NavigateToFWUpgradePage", "//FWUpgradePage", "FWUpgradePage");
        Subscribe("NavigateToOSDPage", "//OSDPage", "OSDPage");
    }

    private void Subscribe(string message, string route, string shellRoute)
    {
        MessagingCenter.Subscribe<SettingViewModel>(this, message, async (sender) =>
        {
            await MainThread.InvokeOnMainThreadAsync(() => NavigateWithRecovery.NavigateWithRecoveryAsync(route, shellRoute));
        });
    }
}
