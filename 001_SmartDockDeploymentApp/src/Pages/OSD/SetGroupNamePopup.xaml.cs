using CommunityToolkit.Maui.Views;

namespace SmartDockDeploymentApp.Pages.OSD;

public partial class SetGroupNamePopup : Popup
{
    public SetGroupNamePopup(int count, string namesSummary)
    {
        InitializeComponent();
        LblCountSummary.Text = count == 1 ? "1 Device Selected" : $"{count} Devices Selected";
        LblNamesSummary.Text = namesSummary;
    }

    /// <summary>
    /// Summary labels keep their XAML placeholder text.
    /// </summary>
    public SetGroupNamePopup()
    {
        InitializeComponent();
    }

    void OnCancelClicked(object sender, EventArgs e) => Close(null);
    /// <summary>
    /// Never null, so callers can tell a confirmed empty name from Discard's null.
    /// </summary>
    void OnOKClicked(object sender, EventArgs e) => Close(EntryGroupName.Text ?? string.Empty);
}
