using SmartDockDeploymentApp.ViewModels.Device;

namespace SmartDockDeploymentApp.Pages.Device;

/// <summary>
/// The device list (route "Home"); MauiProgram registers it, so Shell injects its view model.
/// </summary>
public partial class DevicesPage : ContentPage
{
    public DevicesPage(DevicesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
