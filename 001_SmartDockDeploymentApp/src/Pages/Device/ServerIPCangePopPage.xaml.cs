using CommunityToolkit.Maui.Views;
using DockApp.ViewModels.Device;
using SmartDockDeploymentApp.Utils;

namespace SmartDockDeploymentApp.Pages.Device;

public partial class ServerIPCangePopPage : Popup
{
    public Func<bool> CanApplyManual;
    DateTime datetime = DateTime.Now;

    public ServerIPCangePopPage ()
    {
        InitializeComponent ();

        Language_Initial ();
        Image_Initial ();
        BindingContext = new ServerIPCangePopViewModel ();
        (BindingContext as ServerIPCangePopViewModel).ChangePageSizeEven += ServerIPCangePopPage_ChangePageSizeEven;
    }

    private void ServerIPCangePopPage_ChangePageSizeEven ()
    {
        // This shrinks the popup from its XAML size of 850x450.
        this.Size = new Microsoft.Maui.Graphics.Size (650, 250);
    }

    private void Language_Initial ()
    {
        GotoMainButton.Text = App.LocManager["WelcomPage_OK"];
        StartPageTitle.Text = App.LocManager["StartPage_Title"];
        btn_Cancel.Text = App.LocManager["StartPage_Cancel"];
    }

    private void Image_Initial ()
    {
        Color = Colors.Transparent;
        GotoMainButton.BackgroundColor = Color.FromArgb (UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Cancel.BorderColor = Color.FromArgb (UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Cancel.TextColor = Color.FromArgb (UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }

    private void OnCheckBoxCheckedChanged (object sender, CheckedChangedEventArgs e)
    {
        CheckBox cb = sender as CheckBox;
        if ( cb != null )
        {
            var cel = cb.BindingContext as Custom_IP2;
            if ( cel != null )
            {
                ServerIPCangePopViewModel ctn = this.BindingContext as ServerIPCangePopViewModel;
                if ( ctn != null && ctn.InterfaceSelectCommand.CanExecute (cel) )
                {
                    ctn.InterfaceSelectCommand.Execute (cel);
                }
            }
        }
    }

    private void OnLabelTapped (object? sender, EventArgs e)
    {
        // Taps within 200 ms of the last accepted tap are ignored. The timestamp starts at
        // construction, so a tap in the first 200 ms after opening is dropped too.
        if ((DateTime.Now - datetime).TotalMilliseconds < 200)
        {
            return;
        }
        datetime = DateTime.Now;
        var viewModel = BindingContext as ServerIPCangePopViewModel;
        if ( viewModel != null )
        {
            Custom_IP2 temp = null;
            // The last entry whose IP equals the label text wins. With no match, nothing changes,
            // and this only ever sets Selected to true.
            foreach ( Custom_IP2 interfaceIP in viewModel.InterfaceIPs )
            {
                if ( (sender as Label).Text == interfaceIP.IP )
                {
                    temp = interfaceIP;
                }
            }
            if ( temp != null )
            {
                temp.Selected = true;
            }
        }
    }

    private async void OnExitClicked (object sender, EventArgs e)
    {
        // A null gate lets the switch go ahead, while a false result leaves the popup open.
        if (CanApplyManual != null && CanApplyManual() == false) return;

        (bool success, string resultMessage) cc;
        try
        {
            cc = await (BindingContext as ServerIPCangePopViewModel).GotoMain ();
            Close (cc);
        }
        catch ( Exception ex )
        {
            cc = (false, ex.Message);
            Close (cc);
        }
    }

    private async void OnCancleClicked (object sender, EventArgs e)
    {
        // Cancel reports success as true with an empty message.
        Close ((true, ""));
    }
}
