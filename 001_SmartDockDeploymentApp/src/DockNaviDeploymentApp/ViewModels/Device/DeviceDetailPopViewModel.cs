using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using Realms;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels;
using SmartDockShared;
using SmartDockShared.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DockNaviDeploymentApp.ViewModels.Device;

public partial class DeviceDetailPopViewModel : AuthorizedBaseViewModel
{
    [ObservableProperty]
    public Dock selectDock;

    [ObservableProperty]
    private bool isMCU_Visble;

    [ObservableProperty]
    private bool isDisplay_Visble;

    [ObservableProperty]
    private bool isPD_Visble;

    [ObservableProperty]
    private bool isUSBHub1_Visble;

    [ObservableProperty]
    private bool isUSBHub2_Visble;

    [ObservableProperty]
    private bool isUSBHub3_Visble;

    [ObservableProperty]
    private string mCU_Version;

    [ObservableProperty]
    private string display_Version;

    [ObservableProperty]
    private string pD_Version;

    [ObservableProperty]
    private string uSBHub1_Version;

    [ObservableProperty]
    private string uSBHub2_Version;

    [ObservableProperty]
    private string uSBHub3_Version;

    [ObservableProperty]
    private string ioT_MAC;

    [ObservableProperty]
    private string ethernet_MAC;

    [ObservableProperty]
    private bool protsenseIsVisible;

    [ObservableProperty]
    public string uSB_All_Img;

    [ObservableProperty]
    public string uSB_A_1_Img;

    [ObservableProperty]
    public string uSB_A_2_Img;

    [ObservableProperty]
    public string uSB_A_3_Img;

    [ObservableProperty]
    public string uSB_A_4_Img;

    [ObservableProperty]
    public string uSB_A_5_Img;

    [ObservableProperty]
    public string uSB_C_1_Img;

    [ObservableProperty]
    public string uSB_C_2_Img;

    [ObservableProperty]
    public bool uSB_All_Vis_Img;

    [ObservableProperty]
    public bool uSB_A_1_Vis_Img;

    [ObservableProperty]
    public bool uSB_A_2_Vis_Img;

    [ObservableProperty]
    public bool uSB_A_3_Vis_Img;

    [ObservableProperty]
    public bool uSB_A_4_Vis_Img;

    [ObservableProperty]
    public bool uSB_A_5_Vis_Img;

    [ObservableProperty]
    public bool uSB_C_1_Vis_Img;

    [ObservableProperty]
    public bool uSB_C_2_Vis_Img;

    [ObservableProperty]
    public string display_All_Img;

    [ObservableProperty]
    public string hDMI_1_Img;

    [ObservableProperty]
    public string hDMI_2_Img;

    [ObservableProperty]
    public string dB_1_Img;

    [ObservableProperty]
    public string dB_2_Img;

    [ObservableProperty]
    public string btn_Power_Img;

    [ObservableProperty]
    public string btn_Ethernet_Img;

    [ObservableProperty]
    public bool? all_PortControl_Visble;

    [ObservableProperty]
    public bool? all_PortControl_Visble2;

    [ObservableProperty]
    public bool? all_PortSense_Visable;

    public IDisposable devicesNotifyToken;

    public ObservableCollection<Portsense_UI> USBPortSense { get; set; } = new ObservableCollection<Portsense_UI>();

    [ObservableProperty]
    public bool? display_All_Vis_Img = false;

    [ObservableProperty]
    public bool? hDMI_1_Vis_Img = false;

    [ObservableProperty]
    public bool? hDMI_2_Vis_Img = false;

    [ObservableProperty]
    public bool? dB_1_Vis_Img = false;

    [ObservableProperty]
    public bool? dB_2_Vis_Img = false;

    [ObservableProperty]
    public bool? power_Vis_Img = false;

    [ObservableProperty]
    public bool? ethernet_Vis_Img = false;

    /// <summary>
    /// One permit shared by power, USB, display and Ethernet commands, so only one control command
    /// runs at a time on this view.
    /// </summary>
    private SemaphoreSlim semaphore_1 = new SemaphoreSlim(1, 1);

    private int button_Delay = 3000;

    public DeviceDetailPopViewModel(Dock dock)
    {
        // The field is set directly, so no PropertyChanged is raised during construction.
        selectDock = dock;
        // Runs synchronously and sets placeholder icons that the first dock notification
        // overwrites.
        InitializeAsync(selectDock);
        Batch_Notifications_initial();
    }

    private void InitializeAsync(Dock dock)
    {
        DeviceModelHelper.Get_FW_Bin_Detail(dock.Model, out bool mcu, out bool display, out bool pd, out bool hub1, out bool hub2, out bool hub3);
        IsMCU_Visble = mcu;
        IsDisplay_Visble = display;
        IsPD_Visble = pd;
        IsUSBHub1_Visble = hub1;
        IsUSBHub2_Visble = hub2;
        IsUSBHub3_Visble = hub3;
        // The component versions, as the dock last reported them (dt/chipversion).
        MCU_Version = dock.MCU_FWVersion;
        Display_Version = dock.Display_FWVersion;
        PD_Version = dock.PD_FWVersion;
        USBHub1_Version = dock.USBHub1_FWVersion;
        USBHub2_Version = dock.USBHub2_FWVersion;
        USBHub3_Version = dock.USBHub3_FWVersion;

        // A missing entry leaves that MAC null. When a name appears twice, the later entry wins.
        if (dock.MACAddresses != null)
        {
            foreach (DockMAC mac in dock.MACAddresses)
            {
                if (mac.Name == "IoT")
                {
                    IoT_MAC = mac.MACAddress;
                }
                if (mac.Name == "Ethernet")
                {
                    Ethernet_MAC = mac.MACAddress;
                }
            }
        }

        // Port controls start visible and port sense hidden until the first notification decides
        // otherwise.
        Power_Vis_Img = true;
        All_PortControl_Visble = true;
        All_PortControl_Visble2 = false;
        ProtsenseIsVisible = SimulationDatabase.PortSenseEnable;
        Btn_Power_Img = "img_enable_actived.png";
        USB_All_Img = "img_usb.png";
        USB_A_1_Img = "img_usb.png";
        USB_A_2_Img = "img_usb.png";
        USB_A_3_Img = "img_usb.png";
        USB_A_4_Img = "img_usb.png";
        USB_A_5_Img = "img_usb.png";
        USB_C_1_Img = "img_usb.png";
        USB_C_2_Img = "img_usb.png";
        HDMI_1_Img = "img_display.png";
        HDMI_2_Img = "img_display.png";
        DB_1_Img = "img_display.png";
        DB_2_Img = "img_display.png";
        Btn_Ethernet_Img = "img_ethernet.png";
    }

    private void USBPortSenseInitial(Dock dock)
    {
        try
        {
            UsbDeviceStatus usbStatus = null;
            All_PortSense_Visable = false;
            if (string.IsNullOrWhiteSpace(dock.WifiAP))
            {
                return;
            }

            try
            {
                // The dock's WifiAP text is read as a UsbDeviceStatus JSON document. Malformed
                // JSON hides the section and keeps the current rows.
                usbStatus = JsonConvert.DeserializeObject<UsbDeviceStatus>(dock.WifiAP);
            }
            catch (Exception)
            {
                return;
            }

            if (usbStatus == null)
            {
                return;
            }

            // The list is cleared only once parsing succeeds. An empty or unparsable WifiAP leaves
            // the previous rows in place, with the section hidden.
            USBPortSense.Clear();

            int usbIndex = 0;
            // Numbering counts every port, empty ones too, so labels follow position. If only the
            // third USB-A port has a device, the single row reads "USB 3".
            foreach (UsbPortInfo port in usbStatus.Data[0].Usbas)
            {
                usbIndex++;
                if (port.portsense.vid != 0)
                {
                    Portsense_UI item = new Portsense_UI();
                    item.Type = "USB " + usbIndex.ToString();
                    // Four-digit upper-case hex, zero-padded: a vid of 0x46D shows as "046D".
                    item.VID = port.portsense.vid.ToString("X4");
                    item.PID = port.portsense.pid.ToString("X4");
                    item.CLS = RestfulAPI_SimDatabase.ProtSense.UsbClassData.GetClassName(port.portsense.cls);
                    item.MFG_PRD = port.portsense.mfg.Trim() + "; " + port.portsense.prd.Trim();
                    USBPortSense.Add(item);
                }
            }

            int usbCIndex = 0;
            foreach (UsbTypeCInfo port in usbStatus.Data[0].Usbcs)
            {
                usbCIndex++;
                if (port.portsense.vid != 0)
                {
                    Portsense_UI item = new Portsense_UI();
                    item.Type = "USB-C " + usbCIndex.ToString();
                    item.VID = port.portsense.vid.ToString("X4");
                    item.PID = port.portsense.pid.ToString("X4");
                    item.CLS = RestfulAPI_SimDatabase.ProtSense.UsbClassData.GetClassName(port.portsense.cls);
                    item.MFG_PRD = port.portsense.mfg.Trim() + "; " + port.portsense.prd.Trim();
                    USBPortSense.Add(item);
                }
            }

            All_PortSense_Visable = USBPortSense.Count > 0;

            // Docks_Changed assigns All_PortControl_Visble before calling here, so Value is set.
            // The section stays hidden whenever port sense is off or port control is hidden, even
            // when devices were found.
            if (!ProtsenseIsVisible || !All_PortControl_Visble.Value)
            {
                All_PortSense_Visable = false;
            }
        }
        catch (Exception)
        {
        }
    }

    private async void Batch_Notifications_initial()
    {
        // Any earlier subscription is disposed before replacing it. If DockNaviSite is null, the
        // token stays null, no updates arrive and the placeholders remain.
        devicesNotifyToken?.Dispose();
        devicesNotifyToken = SmartDockSDK.Instance.DockNaviSite?.Docks.SubscribeForNotifications(Docks_Changed);
    }

    /// <summary>
    /// Disabled takes precedence over connected, so a disabled port with a device attached shows
    /// the disabled icon. The display and Ethernet converters follow the same order.
    /// </summary>
    private string USB_Img_Converter(bool isConnect, bool isEnable)
    {
        if (!isEnable)
        {
            return "img_usb_disabled.png";
        }
        if (isConnect)
        {
            return "img_usb_actived.png";
        }
        return "img_usb.png";
    }

    private string Display_Img_Converter(bool isConnect, bool isEnable)
    {
        if (!isEnable)
        {
            return "img_display_disabled.png";
        }
        if (isConnect)
        {
            return "img_display_actived.png";
        }
        return "img_display.png";
    }

    private string Ethernet_Img_Converter(bool isConnect, bool isEnable)
    {
        if (!isEnable)
        {
            return "img_ethernet_disabled.png";
        }
        if (isConnect)
        {
            return "img_ethernet_actived.png";
        }
        return "img_ethernet.png";
    }

    [RelayCommand]
    private async Task Power_Control_Async()
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            // Only data[0].dock.pwrSt is changed. The rest of the message repeats the status it
            // was built from.
            DockStatus status = selectDock.Status;
            DockStatusControl dockStatusControl = new DockStatusControl(status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].dock == null)
            {
                return;
            }

            // Toggle rule shared by every port command: when the 4 bit is clear the whole value
            // becomes 4, otherwise 0. Any other bits in the value are not carried over.
            if ((dockStatusControl.data[0].dock.pwrSt & 4) == 0)
            {
                dockStatusControl.data[0].dock.pwrSt = 4;
            }
            else
            {
                if (status.IsConnected)
                {
                    // The confirmation is asked only when turning power off while the dock reports
                    // a connection. Cancel sends nothing but still waits out the delay.
                    if (!await Shell.Current.CurrentPage.DisplayAlert("In Use Device PowerOff Alert", "Are you sure to power-off the device(s) currently in-use?", "OK", "Cancel"))
                    {
                        return;
                    }
                }
                dockStatusControl.data[0].dock.pwrSt = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            // The delay sits inside the lock, so each command holds it for at least 3000 ms after
            // it finishes. This holds on early returns, on a cancelled prompt and on exceptions,
            // so a second tap waits until the first send ends plus 3 seconds.
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task USB_All_Control_Async()
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }

            int state;
            // The new state for every USB port comes from the current group icon, not from the
            // dock. Only the exact disabled icon sends 4. Any other "img_" icon, including both
            // "_mix" icons, sends 0 to all ports.
            if (USB_All_Img == "img_usb_disabled.png")
            {
                state = 4;
            }
            else if (USB_All_Img.Contains("img_"))
            {
                state = 0;
            }
            else
            {
                return;
            }

            // Every USB-A and USB-C entry gets the same state, so one tap switches all USB ports
            // together.
            if (dockStatusControl.data[0].usbas != null)
            {
                for (int i = 0; i < dockStatusControl.data[0].usbas.Count; i++)
                {
                    dockStatusControl.data[0].usbas[i] = state;
                }
            }
            if (dockStatusControl.data[0].usbcs != null)
            {
                for (int i = 0; i < dockStatusControl.data[0].usbcs.Count; i++)
                {
                    dockStatusControl.data[0].usbcs[i].st = state;
                }
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task Display_All_Control_Async()
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }

            int state;
            // Same rule as the USB group: only the exact disabled display icon sends 4 to every
            // HDMI and DP entry, and any other "img_" icon sends 0.
            if (Display_All_Img == "img_display_disabled.png")
            {
                state = 4;
            }
            else if (Display_All_Img.Contains("img_"))
            {
                state = 0;
            }
            else
            {
                return;
            }

            // HDMI and DP lists are both set to the same state, so the display group switches as
            // one.
            if (dockStatusControl.data[0].hdmis != null)
            {
                for (int i = 0; i < dockStatusControl.data[0].hdmis.Count; i++)
                {
                    dockStatusControl.data[0].hdmis[i] = state;
                }
            }
            if (dockStatusControl.data[0].dps != null)
            {
                for (int i = 0; i < dockStatusControl.data[0].dps.Count; i++)
                {
                    dockStatusControl.data[0].dps[i] = state;
                }
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task USBA_Control_Async(string index)
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            // The command parameter is a zero-based index into usbas. An index past the end
            // throws, the catch swallows it, and the lock is still released after the delay.
            int portIndex = Convert.ToInt32(index);
            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].usbas == null || dockStatusControl.data[0].usbas.Count == 0)
            {
                return;
            }

            // The toggle reads the port's value as reported in selectDock.Status, not the icon
            // shown.
            if ((dockStatusControl.data[0].usbas[portIndex] & 4) == 0)
            {
                dockStatusControl.data[0].usbas[portIndex] = 4;
            }
            else
            {
                dockStatusControl.data[0].usbas[portIndex] = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task USBC_Control_Async(string index)
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            int portIndex = Convert.ToInt32(index);
            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].usbcs == null || dockStatusControl.data[0].usbcs.Count == 0)
            {
                return;
            }

            // USB-C entries keep their state in st, while USB-A, HDMI, DP and Ethernet entries are
            // plain integers.
            if ((dockStatusControl.data[0].usbcs[portIndex].st & 4) == 0)
            {
                dockStatusControl.data[0].usbcs[portIndex].st = 4;
            }
            else
            {
                dockStatusControl.data[0].usbcs[portIndex].st = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task HDMI_Control_Async(string index)
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            int portIndex = Convert.ToInt32(index);
            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].hdmis == null || dockStatusControl.data[0].hdmis.Count == 0)
            {
                return;
            }

            if ((dockStatusControl.data[0].hdmis[portIndex] & 4) == 0)
            {
                dockStatusControl.data[0].hdmis[portIndex] = 4;
            }
            else
            {
                dockStatusControl.data[0].hdmis[portIndex] = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task DP_Control_Async(string index)
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            int portIndex = Convert.ToInt32(index);
            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].dps == null || dockStatusControl.data[0].dps.Count == 0)
            {
                return;
            }

            if ((dockStatusControl.data[0].dps[portIndex] & 4) == 0)
            {
                dockStatusControl.data[0].dps[portIndex] = 4;
            }
            else
            {
                dockStatusControl.data[0].dps[portIndex] = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task Eth_Control_Async(string index)
    {
        await semaphore_1.WaitAsync();
        try
        {
            if (selectDock == null || selectDock.Status == null)
            {
                return;
            }

            int portIndex = Convert.ToInt32(index);
            DockStatusControl dockStatusControl = new DockStatusControl(selectDock.Status);
            if (dockStatusControl == null)
            {
                return;
            }
            if (dockStatusControl.data == null || dockStatusControl.data.Count == 0)
            {
                return;
            }
            if (dockStatusControl.data[0].eths == null || dockStatusControl.data[0].eths.Count == 0)
            {
                return;
            }

            if ((dockStatusControl.data[0].eths[portIndex] & 4) == 0)
            {
                dockStatusControl.data[0].eths[portIndex] = 4;
            }
            else
            {
                dockStatusControl.data[0].eths[portIndex] = 0;
            }

            string json = JsonConvert.SerializeObject(dockStatusControl);
            await SmartDockSDK.Instance?.Set_Control_Dock(selectDock, json);
        }
        catch
        {
        }
        finally
        {
            await Task.Delay(button_Delay);
            semaphore_1.Release();
        }
    }

    [RelayCommand]
    private async Task EditDeviceNameAsync()
    {
        try
        {
            string newName = await Shell.Current.CurrentPage.DisplayPromptAsync("Device Name", null, "Save", "Cancel", initialValue: SelectDock.Name);
            // Null means the prompt was cancelled. An unchanged name sends nothing.
            if (newName == null || newName == SelectDock.Name)
            {
                return;
            }

            // Names longer than 25 characters are rejected. Exactly 25 passes.
            if (newName.Length > 25)
            {
                await Shell.Current.CurrentPage.DisplayAlert("Set Name Failed", "The string length must be less than 25.", "Cancel");
                return;
            }

            IsBusy = true;
            await SelectDock.SendRenameAsync(newName);
        }
        catch (Exception ex)
        {
            // Rename failures are shown to the user, unlike the port commands, which drop
            // exceptions silently.
            await Shell.Current.CurrentPage.DisplayAlert("Set Name Failed", ex.Message, "Cancel");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The change set is ignored. Every callback rebuilds the whole view from selectDock, so any
    /// change in the Docks collection refreshes this screen.
    /// </summary>
    private void Docks_Changed(IRealmCollection<Dock> sender, ChangeSet e)
    {
        // Property changes are raised from the main thread because they drive bound UI. Any
        // exception inside is swallowed, so a failed refresh leaves the previous icons.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // With no status or no ports, the port controls are hidden and the alternate panel
                // is shown. All_PortControl_Visble and All_PortControl_Visble2 are always set as
                // opposites.
                if (selectDock == null || selectDock.Status == null || selectDock.Status.Ports == null || selectDock.Status.Ports.Count == 0)
                {
                    All_PortControl_Visble = false;
                    All_PortControl_Visble2 = true;
                    All_PortSense_Visable = false;
                    return;
                }

                // When MQTTStatus is true, port controls are hidden. Port sense is set false here
                // in both branches and only turned on again by USBPortSenseInitial at the end.
                if (selectDock.MQTTStatus.Value)
                {
                    All_PortControl_Visble = false;
                    All_PortControl_Visble2 = true;
                    All_PortSense_Visable = false;
                }
                else
                {
                    All_PortControl_Visble = true;
                    All_PortControl_Visble2 = false;
                    All_PortSense_Visable = false;
                }

                if (selectDock.Status.State == StatusState.PowerOff)
                {
                    Btn_Power_Img = "img_enable.png";
                }
                else
                {
                    Btn_Power_Img = "img_enable_actived.png";
                }

                List<DockPortStatus> usbAPorts = new List<DockPortStatus>();
                List<DockPortStatus> usbCPorts = new List<DockPortStatus>();
                List<DockPortStatus> hdmiPorts = new List<DockPortStatus>();
                List<DockPortStatus> dpPorts = new List<DockPortStatus>();
                List<DockPortStatus> ethPorts = new List<DockPortStatus>();

                foreach (DockPortStatus port in selectDock.Status.Ports)
                {
                    if (port.PortType == PortType.Usb)
                    {
                        if (port.SubType == "A")
                        {
                            usbAPorts.Add(port);
                        }
                        else if (port.SubType == "C")
                        {
                            usbCPorts.Add(port);
                        }
                    }
                    if (port.PortType == PortType.Display)
                    {
                        if (port.SubType == "hdmi")
                        {
                            hdmiPorts.Add(port);
                        }
                        else if (port.SubType == "dp")
                        {
                            dpPorts.Add(port);
                        }
                    }
                    if (port.PortType == PortType.Ethernet)
                    {
                        ethPorts.Add(port);
                    }
                }

                // Ports fill slots in list order. Only the first five USB-A and the first two
                // USB-C ports have slots, and extra ports are ignored. These visibility flags are
                // only ever set true, so a slot stays shown once filled.
                for (int i = 0; i < usbAPorts.Count; i++)
                {
                    string img = USB_Img_Converter(usbAPorts[i].IsConnected, usbAPorts[i].IsEnabled);
                    switch (i)
                    {
                        case 0:
                            USB_A_1_Img = img;
                            USB_A_1_Vis_Img = true;
                            break;
                        case 1:
                            USB_A_2_Img = img;
                            USB_A_2_Vis_Img = true;
                            break;
                        case 2:
                            USB_A_3_Img = img;
                            USB_A_3_Vis_Img = true;
                            break;
                        case 3:
                            USB_A_4_Img = img;
                            USB_A_4_Vis_Img = true;
                            break;
                        case 4:
                            USB_A_5_Img = img;
                            USB_A_5_Vis_Img = true;
                            break;
                    }
                }

                for (int i = 0; i < usbCPorts.Count; i++)
                {
                    string img = USB_Img_Converter(usbCPorts[i].IsConnected, usbCPorts[i].IsEnabled);
                    if (i == 0)
                    {
                        USB_C_1_Img = img;
                        USB_C_1_Vis_Img = true;
                    }
                    else if (i == 1)
                    {
                        USB_C_2_Img = img;
                        USB_C_2_Vis_Img = true;
                    }
                }

                // Zero HDMI ports hide both slots and one port hides the second. The loop below
                // then shows each slot that has a port.
                if (hdmiPorts.Count == 0)
                {
                    HDMI_1_Vis_Img = false;
                    HDMI_2_Vis_Img = false;
                }
                if (hdmiPorts.Count == 1)
                {
                    HDMI_2_Vis_Img = false;
                }

                for (int i = 0; i < hdmiPorts.Count; i++)
                {
                    string img = Display_Img_Converter(hdmiPorts[i].IsConnected, hdmiPorts[i].IsEnabled);
                    if (i == 0)
                    {
                        HDMI_1_Img = img;
                        if (!HDMI_1_Vis_Img.Value)
                        {
                            HDMI_1_Vis_Img = true;
                        }
                    }
                    else if (i == 1)
                    {
                        HDMI_2_Img = img;
                        if (!HDMI_2_Vis_Img.Value)
                        {
                            HDMI_2_Vis_Img = true;
                        }
                    }
                }

                for (int i = 0; i < dpPorts.Count; i++)
                {
                    string img = Display_Img_Converter(dpPorts[i].IsConnected, dpPorts[i].IsEnabled);
                    if (i == 0)
                    {
                        DB_1_Img = img;
                        if (!DB_1_Vis_Img.Value)
                        {
                            DB_1_Vis_Img = true;
                        }
                    }
                    else if (i == 1)
                    {
                        DB_2_Img = img;
                        if (!DB_2_Vis_Img.Value)
                        {
                            DB_2_Vis_Img = true;
                        }
                    }
                }

                // Only the first Ethernet port drives the button icon.
                if (ethPorts.Count > 0)
                {
                    Btn_Ethernet_Img = Ethernet_Img_Converter(ethPorts[0].IsConnected, ethPorts[0].IsEnabled);
                    if (!Ethernet_Vis_Img.Value)
                    {
                        Ethernet_Vis_Img = true;
                    }
                }

                if (usbAPorts.Count + usbCPorts.Count == 0)
                {
                    USB_All_Vis_Img = false;
                }
                else
                {
                    USB_All_Vis_Img = true;
                    USB_All_Img = GroupImage(usbAPorts, usbCPorts, "img_usb");
                }

                if (hdmiPorts.Count + dpPorts.Count == 0)
                {
                    Display_All_Vis_Img = false;
                }
                else
                {
                    Display_All_Vis_Img = true;
                    Display_All_Img = GroupImage(hdmiPorts, dpPorts, "img_display");
                }

                USBPortSenseInitial(selectDock);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Chooses the group icon for two port lists under one prefix. Any connected port gives
    /// "_actived", with "_mix" added when some port is disabled. With nothing connected, the icon
    /// is "_disabled" when every port is disabled, the bare prefix when every port is enabled, and
    /// "_disabled_mix" otherwise. Example: USB-A [connected, enabled] with USB-C [idle, disabled]
    /// gives "img_usb_actived_mix.png".
    /// </summary>
    private static string GroupImage(List<DockPortStatus> first, List<DockPortStatus> second, string prefix)
    {
        if (first.Any(port => port.IsConnected) || second.Any(port => port.IsConnected))
        {
            if (first.Any(port => !port.IsEnabled) || second.Any(port => !port.IsEnabled))
            {
                return prefix + "_actived_mix.png";
            }
            return prefix + "_actived.png";
        }

        // All() is true on an empty list, so one empty list leaves the result to the other list.
        // Both empty would give "_disabled", but callers only come here when the combined count is
        // above zero.
        if (first.All(port => !port.IsEnabled) && second.All(port => !port.IsEnabled))
        {
            return prefix + "_disabled.png";
        }
        if (first.All(port => port.IsEnabled) && second.All(port => port.IsEnabled))
        {
            return prefix + ".png";
        }
        return prefix + "_disabled_mix.png";
    }
}
