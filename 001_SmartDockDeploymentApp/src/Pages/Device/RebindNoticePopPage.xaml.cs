using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.ViewModels.Device;
using System;

namespace SmartDockDeploymentApp.Pages.Device;

public partial class RebindNoticePopPage : Popup
{
    public RebindNoticePopPage()
    {
        InitializeComponent();
        // Shared view model drives the countdown and which parts show; this popup keeps no waiting
        // state of its own.
        this.BindingContext = App.DeviceViewModel1;
        this.Color = Colors.Transparent;
        btn_RebindingOk.Clicked += Btn_RebindingOk_Clicked;
        Language_Initial();
    }
    private void Btn_RebindingOk_Clicked(object sender, EventArgs e)
    {
        // OK only closes the popup; skipping runs StopReBindCommand on the view model.
        this.Close(null);
    }
    public void Language_Initial()
    {
        lab_WaitingConnect.Text = App.LocManager["RebindPopPage_WaitingConnect"];
        btn_SkipRebinding.Text = App.LocManager["RebindPopPage_SkipRebinding"];
        lab_RebindingForOfflineDock.Text = App.LocManager["RebindPopPage_RebindingForOfflineDock"];
        btn_RebindingOk.Text =  App.LocManager["WelcomPage_OK"];
    }
}
