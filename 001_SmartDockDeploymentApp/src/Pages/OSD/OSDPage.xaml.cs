using SmartDockDeploymentApp.ViewModels.OSD;

namespace SmartDockDeploymentApp.Pages.OSD;

/// <summary>
/// The OSD task page. It is not registered with MauiProgram: it binds the shared OSDViewModel,
/// whose constructor stores itself in App.OSDViewModel1.
/// </summary>
public partial class OSDPage : ContentPage
{
    public OSDPage()
    {
        InitializeComponent();
        BindingContext = App.OSDViewModel1 ?? new OSDViewModel();
    }
}
