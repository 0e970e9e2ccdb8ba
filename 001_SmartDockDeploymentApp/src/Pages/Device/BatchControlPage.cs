using CommunityToolkit.Maui.Views;
using Newtonsoft.Json;
using Realms;
using System.Collections.Generic;

using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;


namespace SmartDockDeploymentApp.Pages.Device;

public partial class BatchControlPage : Popup
{
    public IDisposable devicesNotifyToken;

    int powerOnCount = 0;
    int uSBEnableCount = 0;
    int eTHEnableCount = 0;
    int displayEnableCount = 0;
    DateTime Btn_Debounce;


    private List<Dock> Docks { get; set; } = new();
    private double DebounceTime = 6;
    public BatchControlPage()
    {
        InitializeComponent();

        // A transparent popup background lets only the rounded Frame show.
        this.Color = Colors.Transparent;

        // Colors of buttons.
        btn_BatchConfirm.BackgroundColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_BatchCancel.BorderColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_BatchCancel.TextColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);

        // Events initial.
        Power_Ctl.Clicked += Power_Ctl_Clicked;
        USB_Ctl.Clicked += USB_Ctl_Clicked;
        Display_Ctl.Clicked += Display_Ctl_Clicked;
        Eth_Ctl.Clicked += Eth_Ctl_Clicked;
        btn_BatchConfirm.Clicked += Btn_BatchConfirm_Clicked;
        btn_BatchCancel.Clicked += Btn_BatchCancel_Clicked;

        // Detect how many devices the user has selected.
        Docks = SmartDockSDK.Instance.DockNaviSite.Docks.Where(d => d.BeSelectedToDelete.Value && !d.MQTTStatus.Value).ToList();
        SubTitleInitial();
        Language_Initial();
        Batch_Notifications_initial();

        // The status label of buttons.
        lab_PowerStatus.Text = SetLabelPowerOnOff(Docks.Count, 0);
        lab_USBStatus.Text = SetLabelEnableDisable(Docks.Count, 0);
        lab_EthernetStatus.Text = SetLabelEnableDisable(Docks.Count, 0);
        lab_DisplayStatus.Text = SetLabelEnableDisable(Docks.Count, 0);

        // Set the images of buttons.
        Power_Ctl.Source = "img_enable_batch.png";
        USB_Ctl.Source = "img_usb_batch.png";
        Display_Ctl.Source = "img_display_batch.png";
        Eth_Ctl.Source = "img_ethernet_batch.png";

        // Initial button status.
        power_Enable = true;
        uSB_Enable = true;
        display_Enable = true;
        eTH_Enable = true;
    }

    bool power_Enable;
    bool uSB_Enable;
    bool display_Enable;
    bool eTH_Enable;

    bool power_FirstTime = true;
    bool uSB_FirstTime = true;
    bool display_FirstTime = true;
    bool eTH_FirstTime = true;

    private void SubTitleInitial()
    {
        // The singular noun is used only for exactly one dock. Zero and several both take the
        // plural.
        if (Docks.Count == 1)
        { 
            lab_SubTitle.Text = App.LocManager["BatchControlPage_DeviceCount"] + Docks.Count.ToString() + " " + App.LocManager["Title_Device"] + ".";
        }
        else
        {
            lab_SubTitle.Text = App.LocManager["BatchControlPage_DeviceCount"] + Docks.Count.ToString() + " " + App.LocManager["BatchControlPage_Devices"] + ".";
        }
    }
    private string SetLabelPowerOnOff(int onCount, int offCount)
    {
        // "\r\n" puts the on and off counts on separate lines of the label.
        return App.LocManager["BatchControlPage_PowerOn"] + onCount.ToString() + "\r\n" + App.LocManager["BatchControlPage_PowerOff"] + offCount.ToString();
    }

    private string SetLabelEnableDisable(int enCount, int disCount)
    {
        return App.LocManager["BatchControlPage_Enable"] + enCount.ToString() + "\r\n" + App.LocManager["BatchControlPage_Disable"] + disCount.ToString();
    }
    private void Language_Initial()
    {
        lab_BatchControlTitle.Text = App.LocManager["BatchControlPage_Title"];
        btn_BatchConfirm.Text = App.LocManager["BatchControlPage_Confirm"];
    }
    private void Batch_Notifications_initial()
    {
        // Disposing the previous token first keeps repeated calls from stacking subscriptions on
        // the Docks collection.
        devicesNotifyToken?.Dispose();
        // Any change to the site's Docks collection re-runs this callback. It recounts from zero
        // over the snapshot list, not over the changed collection.
        devicesNotifyToken = SmartDockSDK.Instance.DockNaviSite?.Docks.SubscribeForNotifications((sender, e) =>
        {
            powerOnCount = 0;
            uSBEnableCount = 0;
            eTHEnableCount = 0;
            displayEnableCount = 0;

            if (Docks == null || Docks.Count == 0)
            {
                return;
            }

            foreach (Dock dock in Docks)
            {
                // A dock with no status or no ports adds nothing to any count.
                if (dock.Status != null && dock.Status.Ports != null && dock.Status.Ports.Count > 0)
                {
                    // Only docks that are not Disconnected count as powered on.
                    if (dock.Status.State != StatusState.Offline)
                    {
                        powerOnCount++;

                        List<DockPortStatus> USB_list = new List<DockPortStatus>();
                        List<DockPortStatus> ETH_list = new List<DockPortStatus>();
                        List<DockPortStatus> AUDIO_list = new List<DockPortStatus>();
                        List<DockPortStatus> DP_list = new List<DockPortStatus>();
                        foreach (DockPortStatus item in dock.Status.Ports)
                        {

                            if (item.PortType == PortType.Usb)
                            {
                                USB_list.Add(item);
                            }
                            if (item.PortType == PortType.Ethernet)
                            {
                                ETH_list.Add(item);
                            }

                            if (item.PortType == PortType.Audio)
                            {
                                AUDIO_list.Add(item);
                            }


                            if (item.PortType == PortType.Display)
                            {
                                DP_list.Add(item);
                            }
                        }

                        // A dock adds one per port type if at least one port of that type is
                        // enabled. For example, two USB ports with one enabled add 1.
                        if (USB_list != null && USB_list.Count > 0)
                        {
                            if (USB_list.Any(item => item.IsEnabled))
                            {
                                uSBEnableCount++;
                            }
                        }

                        if (ETH_list != null && ETH_list.Count > 0)
                        {
                            if (ETH_list.Any(item => item.IsEnabled))
                            {
                                eTHEnableCount++;
                            }
                        }
                        


                        if (DP_list != null && DP_list.Count > 0)
                        {
                            if (DP_list.Any(item => item.IsEnabled))
                            {
                                displayEnableCount++;
                            }
                        }
                    }
                    else
                    {
                        uSBEnableCount = 0;
                        eTHEnableCount = 0;
                        displayEnableCount = 0;
                    }
                }
            }
        });
    }
    /// <summary>
    /// This handler is wired from the XAML to a close button that is hidden there.
    /// </summary>
    private async void Btn_Close_Clicked(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Builds a control message with a single DeviceData entry that mirrors the dock's current
    /// status. Enabled ports become 4 and disabled ones 0. For a null status it returns null, not
    /// the message.
    /// </summary>
    private DockStatusControl DockstatusConverttoControl(DockStatus dockStatus)
    {
        DockStatusControl dockStatusControl = new();
        DeviceData deviceData = new DeviceData();
        dockStatusControl.data.Add(deviceData);

        if (dockStatus is null)
        {
            return null;
        }

        deviceData.dock.pwrButEn = 4;
        if (dockStatus.State == StatusState.Offline)
        {
            deviceData.dock.pwrSt = 0;
        }
        else
        {
            deviceData.dock.pwrSt = 5;
        }
        

        foreach (var item in dockStatus.Ports)
        {
            if (item.PortType == PortType.Usb)
            {
                // Subtype matching is exact and case-sensitive. USB subtypes other than "A" and
                // "C" are left out of the message.
                if (item.SubType == "A")
                {
                    if (item.IsEnabled == true)
                    {
                        deviceData.usbas.Add(4);
                    }
                    else
                    {
                        deviceData.usbas.Add(0);
                    }
                }
                else if (item.SubType == "C")
                {
                    if (item.IsEnabled == true)
                    {
                        deviceData.usbcs.Add(new UsbCInfo { st = 4 });
                    }
                    else
                    {
                        deviceData.usbcs.Add(new UsbCInfo { st = 0 });
                    }
                }
                
            }
            // Each Ethernet port replaces the list rather than adding to it. Only the last
            // Ethernet port's state is kept, so eths holds at most one entry.
            if (item.PortType == PortType.Ethernet)
            {
                if (item.IsEnabled == true)
                {
                    deviceData.eths = new List<int> { 4 };
                }
                else
                {
                    deviceData.eths = new List<int> { 0 };
                }
            }

            // Audio is always written as 4, whatever IsEnabled says.
            if(item.PortType == PortType.Audio)
            {
                deviceData.audios = new List<int> { 4 };
            }

            if(item.PortType == PortType.Display)
            {
                // The same applies here: display subtypes other than "hdmi" and "dp" are dropped.
                if (item.SubType == "hdmi") 
                {
                    if (item.IsEnabled == true)
                    {
                        deviceData.hdmis.Add(4);
                    }
                    else
                    {
                        deviceData.hdmis.Add(0);
                    }
                }
                else if (item.SubType == "dp")
                {
                    if (item.IsEnabled == true)
                    {
                        deviceData.dps.Add(4);
                    }
                    else
                    {
                        deviceData.dps.Add(0);
                    }
                }
            }
        }

        return dockStatusControl;
    }


    private async void Power_Ctl_Clicked(object? sender, EventArgs e)
    {
        // Every dock lands in one column, so toggling moves the whole count between on and off.
        power_Enable = !power_Enable;

        if (power_Enable)
        {
            Power_Ctl.Source = "img_enable_batch.png";

            lab_PowerStatus.Text = SetLabelPowerOnOff(Docks.Count, 0);
        }
        else
        {
            Power_Ctl.Source = "img_enable.png";

            lab_PowerStatus.Text = SetLabelPowerOnOff(0, Docks.Count);
        }
    }

    private async void USB_Ctl_Clicked(object? sender, EventArgs e)
    {
        uSB_Enable = !uSB_Enable;
        if (uSB_Enable)
        {
            USB_Ctl.Source = "img_usb_batch.png";

            lab_USBStatus.Text = SetLabelEnableDisable(Docks.Count, 0);
        }
        else
        {
            USB_Ctl.Source = "img_batch_usb_disabled.png";

            lab_USBStatus.Text = SetLabelEnableDisable(0, Docks.Count);
        }
    }

    private async void Display_Ctl_Clicked(object? sender, EventArgs e)
    {
        display_Enable = !display_Enable;
        if (display_Enable)
        {
            Display_Ctl.Source = "img_display_batch.png";
            lab_DisplayStatus.Text = SetLabelEnableDisable(Docks.Count, 0);
        }
        else
        {
            Display_Ctl.Source = "img_batch_display_disabled.png";
            lab_DisplayStatus.Text = SetLabelEnableDisable(0, Docks.Count);
        }
    }

    private async void Eth_Ctl_Clicked(object? sender, EventArgs e)
    {
        eTH_Enable = !eTH_Enable;
        if (eTH_Enable)
        {
            Eth_Ctl.Source = "img_ethernet_batch.png";
            lab_EthernetStatus.Text = SetLabelEnableDisable(Docks.Count, 0);
        }
        else
        {
            Eth_Ctl.Source = "img_batch_ethernet_disabled.png";
            lab_EthernetStatus.Text = SetLabelEnableDisable(0, Docks.Count);
        }
    }
    /// <summary>
    /// The in-use check prompts at most once, on the first connected dock. If power stays on, it
    /// breaks without asking. OK sends to every dock in the list, and Cancel returns before any
    /// message is sent.
    /// </summary>
    private async void Btn_BatchConfirm_Clicked(object? sender, EventArgs e)
    {
        foreach (Dock dock in Docks) 
        {
            if (dock.Status?.IsConnected == true) 
            {
                if (power_Enable) 
                {
                    break;
                }

                bool answer = await Shell.Current.CurrentPage.DisplayAlert("In Use Device PowerOff Alert", "Are you sure to power-off the device(s) currently in-use?", "OK", "Cancel");
                if (answer) 
                {
                    break;
                }
                else 
                {
                    return;
                }
            }
        }

        foreach (Dock dock in Docks) 
        {
            DockStatusControl dockStatusControl = DockstatusConverttoControl(dock.Status);
            if (dockStatusControl is null)
            {
                continue;
            }

            if (power_Enable)
            {
                // This replaces the pwrSt the converter derived from the current state, so its
                // value of 5 is never sent; only 0 (bit 4 clear: powered on) or 4 (powered off) goes out.
                dockStatusControl.data[0].dock.pwrSt = 0;
            }
            else
            {
                dockStatusControl.data[0].dock.pwrSt = 4;
            }

            // Every reported port of a type gets the one batch setting, so the dock's current
            // per-port states only decide which entries exist. A type the dock did not report
            // stays an empty list and gets nothing.
            foreach (UsbCInfo item in dockStatusControl.data[0].usbcs)
            {
                if (uSB_Enable)
                {
                    item.st = 4;
                }
                else
                {
                    item.st = 0;
                }
            }

            for (int i = 0; i < dockStatusControl.data[0].usbas.Count; i++)
            {
                if (uSB_Enable)
                {
                    dockStatusControl.data[0].usbas[i] = 4;
                }
                else
                {
                    dockStatusControl.data[0].usbas[i] = 0;
                }
            }

            for (int i = 0; i < dockStatusControl.data[0].hdmis.Count; i++) 
            {
                if (display_Enable)
                {
                    dockStatusControl.data[0].hdmis[i] = 4;
                }
                else
                {
                    dockStatusControl.data[0].hdmis[i] = 0;
                }
            }

            for (int i = 0; i < dockStatusControl.data[0].dps.Count; i++)
            {
                if (display_Enable)
                {
                    dockStatusControl.data[0].dps[i] = 4;
                }
                else
                {
                    dockStatusControl.data[0].dps[i] = 0;
                }
            }

            for (int i = 0; i < dockStatusControl.data[0].eths.Count; i++)
            {
                if (eTH_Enable)
                {
                    dockStatusControl.data[0].eths[i] = 4;
                }
                else
                {
                    dockStatusControl.data[0].eths[i] = 0;
                }
            }

            var msg = JsonConvert.SerializeObject(dockStatusControl);

            await SmartDockSDK.Instance?.Set_Control_Dock(dock, msg);

            // Messages go out one dock at a time, awaited and 20 ms apart. The popup closes only
            // after the last one.
            await Task.Delay(20);

        }

        Close();
    }

    private async void Btn_BatchCancel_Clicked(object? sender, EventArgs e)
    {
        Close();
    }
}
