using SmartDockDeploymentApp.Models;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Pages.OSD;

public partial class OSDTaskTypeSelectionPopup : CommunityToolkit.Maui.Views.Popup
{
    public OSDTaskTypeSelectionPopup()
	{
		InitializeComponent();
	}

    /// <summary>
    /// Each card's tap closes the popup with that card's template type as its result.
    /// </summary>
    private void OnVotingClicked(object sender, EventArgs e)
    {
        Close(OSDTemplateType.Voting);
    }

    private void OnNotificationClicked(object sender, EventArgs e)
    {
        Close(OSDTemplateType.Notification);
    }

    private void OnInvitationClicked(object sender, EventArgs e)
    {
        Close(OSDTemplateType.Invitation);
    }

    private void OnCustomClicked(object sender, EventArgs e)
    {
        Close(OSDTemplateType.Custom);
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        // Cancel returns None as its result, so callers can tell cancelling apart from picking a
        // template.
        Close(OSDTemplateType.None);
    }
}
