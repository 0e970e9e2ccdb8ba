using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

/// <summary>
/// The firmware upgrade page; MauiProgram registers it, so Shell injects a view model. It binds
/// the shared App.FWUpgradeViewModel1 (the one the other view models read) and only takes the
/// injected one while none exists yet.
/// </summary>
public partial class FWUpgradePage : ContentPage
{
    public FWUpgradePage(FWUpgradeViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = App.FWUpgradeViewModel1 ??= viewModel;
    }
}
