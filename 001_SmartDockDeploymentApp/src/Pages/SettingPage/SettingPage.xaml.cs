using SmartDockDeploymentApp.ViewModels.Setting;

namespace SmartDockDeploymentApp.Pages.SettingPage;

/// <summary>
/// The settings page; MauiProgram registers it, so Shell injects its view model.
/// </summary>
public partial class SettingPage : ContentPage
{
    public SettingPage(SettingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
