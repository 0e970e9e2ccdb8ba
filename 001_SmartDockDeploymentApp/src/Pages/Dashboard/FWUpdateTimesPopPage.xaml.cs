using CommunityToolkit.Maui.Views;

namespace SmartDockDeploymentApp.Pages.Dashboard;

/// <summary>
/// The dashboard's firmware-update-times popup; it reads the shared DevicesViewModel.
/// </summary>
public partial class FWUpdateTimesPopPage : Popup
{
    public FWUpdateTimesPopPage()
    {
        InitializeComponent();
        BindingContext = App.DeviceViewModel1;
    }

    private void OnCloseClicked(object sender, EventArgs e) => Close();
}
