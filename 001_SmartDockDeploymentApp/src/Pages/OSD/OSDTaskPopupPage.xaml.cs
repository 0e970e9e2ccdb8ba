using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.Models;

namespace SmartDockDeploymentApp.Pages.OSD;

/// <summary>
/// Edits one OSD task: OK closes with the task (OSDViewModel then saves and sends it), Cancel
/// with null. forceResend is set when an existing task is opened to be sent again.
/// </summary>
public partial class OSDTaskPopupPage : Popup
{
    private readonly OSDTaskModel task;
    private readonly bool forceResend;

    public OSDTaskPopupPage(OSDTaskModel task, bool forceResend)
    {
        InitializeComponent();
        this.task = task;
        this.forceResend = forceResend;
        BindingContext = task;
    }

    private void OnOKClicked(object sender, EventArgs e) => Close(task);

    private void OnCancelClicked(object sender, EventArgs e) => Close(null);
}
