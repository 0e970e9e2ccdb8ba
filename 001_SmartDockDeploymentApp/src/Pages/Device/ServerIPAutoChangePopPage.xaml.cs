namespace SmartDockDeploymentApp.Pages.Device;

using CommunityToolkit.Maui.Views;
using static SmartDockDeploymentApp.Utils.UserInterfaceFunction;
using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "Maui预览器需要访问此类型")]
public partial class ServerIPAutoChangePopPage : Popup
{
    #region constructor function

    public ServerIPAutoChangePopPage(string oldServerIP, string newServerIP)
    {
        this.InitializeComponent();

        this.Language_Initial(oldServerIP, newServerIP);
        this.Image_Initial();

        this.btn_RunNow.Clicked += this.Btn_RunNow_Clicked;
        this.btn_Later.Clicked += this.Btn_Later_Clicked;
    }

    private void Language_Initial(string oldServerIP, string newServerIP)
    {
        this.lab_Title.Text = App.LocManager["ServerIPAutoChangePage_Title"];
        this.lab_Detected.Text = App.LocManager["ServerIPAutoChangePage_DetectedFrom"] + oldServerIP + App.LocManager["ServerIPAutoChangePage_DetectedTo"] + newServerIP + ".";
        this.lab_Notice.Text = App.LocManager["ServerIPAutoChangePage_Notice"];
        this.btn_RunNow.Text = App.LocManager["ServerIPAutoChangePage_RunNow"];
        this.btn_Later.Text = App.LocManager["ServerIPAutoChangePage_Later"];
    }

    private void Image_Initial()
    {
        // Makes the popup's own background transparent so only the rounded white Frame shows.
        Color = Colors.Transparent;

        // Set button colors
        this.btn_RunNow.BackgroundColor = Color.FromArgb(WelcomPageWording1.APP_Color);
        this.btn_Later.BorderColor = this.btn_Later.TextColor = Color.FromArgb(WelcomPageWording1.APP_Color);
    }

    #endregion

    #region event function

    private void Btn_RunNow_Clicked(object sender, EventArgs e)
    {
        // The awaiting caller receives true, meaning apply the new address now.
        this.Close(true);
    }

    private void Btn_Later_Clicked(object sender, EventArgs e)
    {
        // False tells the caller to apply the change later.
        this.Close(false);
    }

    #endregion
}
