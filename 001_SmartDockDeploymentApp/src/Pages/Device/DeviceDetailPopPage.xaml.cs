using CommunityToolkit.Maui.Views;
using DockNaviDeploymentApp.ViewModels.Device;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Pages.Device;

/// <summary>
/// Details and port control of one dock. Its view model follows the dock list until the popup
/// closes.
/// </summary>
public partial class DeviceDetailPopPage : Popup
{
    public DeviceDetailPopPage(Dock dock)
    {
        InitializeComponent();
        var viewModel = new DeviceDetailPopViewModel(dock);
        BindingContext = viewModel;
        Closed += (s, e) => viewModel.devicesNotifyToken?.Dispose();
    }

    private void OnCloseClicked(object sender, EventArgs e) => Close();
}
