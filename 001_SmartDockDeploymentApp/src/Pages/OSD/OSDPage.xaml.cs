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

        Subscribe("NavigateToHome", "//Home", "Home");
        Subscribe("NavigateToDashboard", "//DashboardPage", "DashboardPage");
        Subscribe("NavigateToFWUpgradePage", "//FWUpgradePage", "FWUpgradePage");
        Subscribe("NavigateToSettingPage", "//SettingPage", "SettingPage");
    }

    private void Subscribe(string message, string route, string shellRoute)
    {
        MessagingCenter.Subscribe<OSDViewModel>(this, message, async (sender) =>
        {
            await MainThread.InvokeOnMainThreadAsync(() => NavigateWithRecovery.NavigateWithRecoveryAsync(route, shellRoute));
        });
    }
}
