using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using RestfulAPI_Server.Web.Services;
using SmartDockDeploymentApp.BrandManagerNS;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Models;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{

    #region Commands

    /// <summary>
    /// 頁面轉跳到FW升級頁面
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task GotoFWPageAsync()
    {
        // While auto-rebinding is running, every navigation and filter command only raises the
        // rebind notice and does nothing else.
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        // Taps within 100 ms of DateTime_Loaded are ignored.
        if (( DateTime.Now - DateTime_Loaded ).TotalSeconds < 0.1f) { return; }

        // gotoAsyncing is set before the fade is awaited, so a second tap during the fade returns
        // here instead of starting another navigation. It is cleared once the fade ends, before
        // the message is sent.
        if (gotoAsyncing == true) { return; }

        gotoAsyncing = true;

        // The page buttons are hidden first so they cannot be pressed while the page fades out.
        this.PageButtonVisble = false;

        await DisappearPage();

        gotoAsyncing = false;

        try
        {
            // DontRefreshPages is set before the message is sent, so it is already true when the
            // receiver handles the navigation. The Home and OSD commands do not set it.
            DontRefreshPages = true;

            MessagingCenter.Send(this, "NavigateToFWUpgradePage");
        }
        catch (Exception nvEx)
        {
            // The alert is shown through the main thread because this catch can run after an
            // await.
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, nvEx.Message, oKString)
            );
        }
    }


    /// <summary>
    /// 頁面轉跳到Dashboard
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task GotoDashboardAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        if (( DateTime.Now - DateTime_Loaded ).TotalSeconds < 0.1f) { return; }

        if (gotoAsyncing == true) { return; }

        gotoAsyncing = true;

        this.PageButtonVisble = false;

        await DisappearPage();

        gotoAsyncing = false;

        try
        {
            DontRefreshPages = true;

            MessagingCenter.Send(this, "NavigateToDashboard");
        }
        catch (Exception nvEx)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, nvEx.Message, oKString)
            );
        }
    }
    /// <summary>
    /// 頁面轉跳到Setting頁面
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task GotoSettingPageAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        if (( DateTime.Now - DateTime_Loaded ).TotalSeconds < 0.1f) { return; }

        if (gotoAsyncing == true) { return; }

        gotoAsyncing = true;

        this.PageButtonVisble = false;

        await DisappearPage();

        gotoAsyncing = false;

        try
        {
            DontRefreshPages = true;

            MessagingCenter.Send(this, "NavigateToSettingPage");
        }
        catch (Exception nvEx)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, nvEx.Message, oKString)
            );
        }
    }

    /// <summary>
    /// 頁面轉跳到Home頁面
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task GotoDevicePageAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        if (( DateTime.Now - DateTime_Loaded ).TotalSeconds < 0.1f) { return; }

        if (gotoAsyncing == true) { return; }

        gotoAsyncing = true;

        this.PageButtonVisble = false;

        await DisappearPage();

        gotoAsyncing = false;

        try
        {
            MessagingCenter.Send(this, "NavigateToHome");
        }
        catch (Exception nvEx)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, nvEx.Message, oKString)
            );
        }
    }

    /// <summary>
    /// 頁面轉跳到OSD頁面
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task GotoOSDPageAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        if (( DateTime.Now - DateTime_Loaded ).TotalSeconds < 0.1f) { return; }

        if (gotoAsyncing == true) { return; }

        gotoAsyncing = true;

        this.PageButtonVisble = false;

        await DisappearPage();

        gotoAsyncing = false;

        try
        {
            MessagingCenter.Send(this, "NavigateToOSDPage");
        }
        catch (Exception nvEx)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, nvEx.Message, oKString)
            );
        }
    }

    /// <summary>
    /// Fades the page out before navigating by stepping LeavePageOpacity down on the main thread.
    /// With a 20 ms delay over 0.15 s, scale = 1 / (0.15 / 0.02) = 1 / 7.5 ≈ 0.133, so i runs 1.0,
    /// 0.867, 0.733 … 0.067 and the loop ends after eight steps, about 160 ms plus dispatch time.
    /// </summary>
    private async Task DisappearPage()
    {
        DateTime DT_Start = DateTime.Now;
        int _delay = 20;
        float _sec = 0.15f;
        float scale = 1f / ( _sec / ( _delay / 1000f ) );
        var i = 1.0f;
        while (i >= 0.0)
        {
            // If the loop has run longer than 1.15 s (0.15 s plus one second of slack), opacity is
            // forced to 0 and the fade stops, so a slow main thread cannot hold navigation open.
            if ((DateTime.Now - DT_Start).TotalSeconds > _sec + 1)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.LeavePageOpacity = 0f;
                });
                break;
            }

            // The value is copied into a local so that each queued main-thread callback keeps its
            // own step; a lambda that captured i would read whatever i holds when it finally runs.
            // Math.Max keeps the opacity from going below 0.
            var tempI = Math.Max(0f, i - 0.05f);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.LeavePageOpacity = tempI;
            });

            await Task.Delay(_delay);

            i -= scale;
        }

        // A short pause after the last step lets the queued opacity updates run before the caller
        // goes on.
        await Task.Delay(10);
    }

    /// <summary>
    /// 取消重新紐づけ
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task StopReBindAsync()
    {
        stopServerChangeProces = true;
    }



    #region 過濾器

    [RelayCommand]
    private async Task SelectModelAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }

            return;
        }

        // Only models present in the current device list are offered, and each is shown by its
        // real name, so SelectModel holds a real name. The firmware version picker compares
        // against that same name.
        var devs_models = Devices.Select(b => b.Model).Distinct().ToList();

        List<string> List_Names = new List<string>();

        // With no devices, no sheet is shown.
        if (devs_models == null || devs_models.Count() == 0) { return; }

        foreach (var model in devs_models)
        {
            List_Names.Add(DeviceModelHelper.Get_DeviceModelRealName(model));
        }
        List_Names.Add(allString);

        string result = await Shell.Current.CurrentPage.DisplayActionSheet(modelString, cancelString, null, List_Names.ToArray());

        // DisplayActionSheet returns null when the sheet is dismissed without a choice.
        if (result == null || result == cancelString) { return; }

        // Firmware versions are listed per model, so choosing all models also resets the firmware
        // version filter to all.
        if (result == allString)
        {
            this.SelectFirmwareVersion = allString;
        }

        // The filter is applied again only when the choice actually changed.
        if (SelectModel != result)
        {
            SelectModel = result;

            await ApplyFilter();
        }
    }
    [RelayCommand]
    private async Task SelectOnlineAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        var devs_onlines = Devices.Select(b => b.MQTTStatus).Distinct().ToList();

        List<string> List_Names = new List<string>();
        // The distinct list serves only to skip the sheet when there are no devices; the options
        // offered are fixed.
        if (devs_onlines == null || devs_onlines.Count() == 0) { return; }
        List_Names.Add(onLineString);
        List_Names.Add(offLineString);
        List_Names.Add(allString);
        string result = await Shell.Current.CurrentPage.DisplayActionSheet(onLineString, cancelString, null, List_Names.ToArray());

        if (result == null || result == cancelString) { return; }

        if (SelectOnline != result)
        {
            SelectOnline = result;

            await ApplyFilter();
        }
    }
    [RelayCommand]
    private async Task SelectInUseAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_use = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_use == null || devs_use.Count() == 0) { return; }
            List_Names.Add(inUseString);
            List_Names.Add(notInUseString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(inUseString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectInUse != result)
            {
                SelectInUse = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectPowerAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_powerSt = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_powerSt == null || devs_powerSt.Count() == 0) { return; }
            List_Names.Add(powerOnString);
            List_Names.Add(powerOffString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(powerString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectPower != result)
            {
                SelectPower = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectUSBAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_USBst = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_USBst == null || devs_USBst.Count() == 0) { return; }
            List_Names.Add(inUseString);
            List_Names.Add(idleString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(uSBString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectUSB != result)
            {
                SelectUSB = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectVideoAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_Videost = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_Videost == null || devs_Videost.Count() == 0) { return; }
            List_Names.Add(inUseString);
            List_Names.Add(idleString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(videoString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectVideo != result)
            {
                SelectVideo = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectAudioAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_Audiost = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_Audiost == null || devs_Audiost.Count() == 0) { return; }
            List_Names.Add(inUseString);
            List_Names.Add(idleString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(audioString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectAudio != result)
            {
                SelectAudio = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectEthernetAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_Ethernetst = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_Ethernetst == null || devs_Ethernetst.Count() == 0) { return; }
            List_Names.Add(inUseString);
            List_Names.Add(idleString);
            List_Names.Add(allString);
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(ethernetString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectEthernet != result)
            {
                SelectEthernet = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectFirmwareVersionAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_Ethernetst = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> firmwareVersions;

            if (devs_Ethernetst == null || devs_Ethernetst.Count() == 0)
            {
                return;
            }

            firmwareVersions = new List<string>();

            // A firmware version can only be picked after a specific model has been chosen.
            // Otherwise the user is warned and no sheet opens.
            if (this.SelectModel == allString)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectaModelFirstString, oKString);

                firmwareVersions.Add(allString);

                return;
            }

            // Versions come from the SDK dock list, not from Devices. Only docks of the selected
            // model count, blank versions are skipped, and each version is listed once. All is
            // always added last, and it is the only entry when the SDK has no docks.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (SmartDockSDK.Instance.DockNaviSite.Docks == null || SmartDockSDK.Instance.DockNaviSite.Docks.Count == 0)
                {
                    firmwareVersions.Add(allString);
                }
                else
                {
                    foreach (Dock dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        if (DeviceModelHelper.Get_DeviceModelRealName(dock.Model) == this.SelectModel &&
                            !string.IsNullOrWhiteSpace(dock.FirmwareMainVer) &&
                            !firmwareVersions.Contains(dock.FirmwareMainVer))
                        {
                            firmwareVersions.Add(dock.FirmwareMainVer);
                        }
                    }
                }

                firmwareVersions.Add(allString);
            });
            // firmwareVersions is read only after the main-thread callback has completed.
            string result = await Shell.Current.CurrentPage.DisplayActionSheet(firmwareVerString, cancelString, null, firmwareVersions.ToArray());

            if (result == null || result == cancelString) { return; }

            if (SelectFirmwareVersion != result)
            {
                SelectFirmwareVersion = result;

                await ApplyFilter();
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task SelectFirmwareStatusAsync()
    {
        if (isAutoRebinding == true)
        {
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }
        try
        {
            var devs_Ethernetst = Devices.Select(b => b.Status?.State).Distinct().ToList();

            List<string> List_Names = new List<string>();
            if (devs_Ethernetst == null || devs_Ethernetst.Count() == 0)
            {
                return;
            }
            List_Names.Add(noFirmwarePackageString);
            List_Names.Add(upgradableString);
            List_Names.Add(upToDateString);
            List_Names.Add(allString);

            string result = await Shell.Current.CurrentPage.DisplayActionSheet(firmwareStatusString, cancelString, null, List_Names.ToArray());

            if (result == null || result == cancelString)
            {
                return;
            }

            if (SelectFirmwareStatus != result)
            {
                SelectFirmwareStatus = result;

                // Each dock's upgrade status is worked out again before filtering, so the filter
                // matches against current values. The checks run in order: no known latest package
                // wins first; then a current version that is missing or not above 0 counts as
                // upgradable; then current at or above latest is up to date. For example, latest
                // 120 and current 118 gives upgradable, and latest 120 and current 120 gives up to
                // date.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    foreach (Dock dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        int latestVersion = FirmwareurlsService.Get_LatestVersionOfFirmware_Int(DeviceModelHelper.Get_DeviceModelRealName(dock.Model));

                        int currentVersion = FirmwareurlsService.Get_VersionValue(dock.FirmwareMainVer);

                        if (latestVersion <= 0)
                        {
                            await dock.UpdateData_CustomUpgradeStatusAsync(noFirmwarePackageString);
                        }
                        else if (currentVersion <= 0)
                        {
                            await dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                        }
                        else if (currentVersion >= latestVersion)
                        {
                            await dock.UpdateData_CustomUpgradeStatusAsync(upToDateString);
                        }
                        else if (latestVersion > currentVersion)
                        {
                            await dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                        }
                    }
                });

                await ApplyFilter();
            }
        }
        catch { }
    }
    /// <summary>
    /// 搜尋裝置
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task SerchDockAsync()
    {
        // During rebinding the typed word is also cleared, so it does not stay in the box.
        if (isAutoRebinding == true)
        {
            SearchWord = "";
            if (RebindNoticePopPageEvent != null)
            {
                RebindNoticePopPageEvent(this, EventArgs.Empty);
            }
            return;
        }

        // Certain exact search words trigger actions instead of filtering. Each match clears
        // SearchWord, so the word never reaches the filter as text, and only one of these checks
        // can match per entry.
        try
        {
            if (SearchWord == "gggggggggg") /// Get password
            {
                SearchWord = "";

                // Lists brand, enabled models, license and capacity settings, SNMP community words
                // and API flags in an action sheet, which is used here for display only.
                List<string> ss = new List<string>();

                ss.Add(DeviceModelHelper.BrandName);

                foreach (DeviceModel md in DeviceModelHelper.Enable_Model)
                {
                    ss.Add(DeviceModelHelper.Get_DeviceModelRealName(md));
                }

                ss.Add($"LKey: {DeviceModelHelper.LicenseKeyEnable}");

                ss.Add($"UnlockedLimit: {DeviceModelHelper.UnlockedLimit}");

                ss.Add($"Dock MOQ: {DeviceModelHelper.Minimun_Device_Capacity}");

                // The OTS SNMP manager always shows a fixed word; other managers list their
                // configured community strings.
                if (BrandManager.SnmpManager1 is SnmpManager_OTS)
                {
                    ss.Add("SNMP Word: lwip");
                }
                else
                {
                    foreach (var t in SnmpManager.CommunityStrings)
                    {
                        ss.Add("SNMP Word: " + t.ToString());
                    }
                }

                ss.Add($"802.1X: {SimulationDatabase.Is802p1X}");

                ss.Add($"ExpoAPIEnable: {SimulationDatabase.ExpoAPIEnable}");

                await Shell.Current.CurrentPage.DisplayActionSheet(inUseString, cancelString, null, ss.ToArray());
            }

            if (SearchWord == "DBG8919") /// 開啟debugMode
            {
                SearchWord = "";

                SimulationDatabase.DebugModeEnable = true;
            }

            // The two debug-log words work only after debug mode has been turned on by its own
            // search word. Each needs a separate entry, because a match clears SearchWord.
            if (SearchWord == "dbg tmqtt on" && SimulationDatabase.DebugModeEnable) /// MQTT Debug Log
            {
                SearchWord = "";

                SimulationDatabase.MQTTDebugLogEnable = true;
            }

            if (SearchWord == "dbg thttps on" && SimulationDatabase.DebugModeEnable) /// Restful API Debug Log
            {
                SearchWord = "";

                SimulationDatabase.RestfulAPIDebugLogEnable = true;
            }
        }
        catch { }

        // The filter runs for ordinary search text and also after a search word has been cleared.
        ApplyFilter();
    }

    [RelayCommand]
    private async Task DropLeftFilterAsync()
    {
        // The two arrow images are always set opposite to each other, and the first filter column
        // is shown only when the down-pointing state is active.
        Img_drop_down_Visble = true;
        Img_drop_left_Visble = false;
        FilterCol1Visble = false;

    }

    [RelayCommand]
    private async Task DropDownFilterAsync()
    {
        Img_drop_down_Visble = false;
        Img_drop_left_Visble = true;
        FilterCol1Visble = true;
    }

    #endregion
    #region Bottom-bar Action

    [RelayCommand]
    private async Task UpgradeRequestAsync()
    {
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
    }

    [RelayCommand]
    private async Task TransferRequestAsync()
    {
    }

    [RelayCommand]
    private async Task MQTTTestAsync()
    {
        // Builds one test control message and sends it to the first dock in the SDK list. sessID
        // is the Unix time in seconds, so two sends within the same second share an ID.
        SmartDockDeploymentApp.Utils.DockStatusControl s = new SmartDockDeploymentApp.Utils.DockStatusControl()
        {
            sessID = DateTimeOffset.Now.ToUnixTimeSeconds().ToString(),

            ver = 1,

        };

        SmartDockDeploymentApp.Utils.DeviceData devs = new SmartDockDeploymentApp.Utils.DeviceData();

        devs.meshAddr = 101;

        // pwrSt switches between 0 and 4 on each call, so successive runs send alternating power
        // states.
        if (testPowerState == 4) testPowerState = 0;
        else testPowerState = 4;

        devs.dock.pwrSt = testPowerState;

        devs.dock.pwrButEn = 4;

        // The list lengths set how many ports the message covers: four USB-A, two USB-C, and one
        // Ethernet, audio, HDMI and DP entry each.
        devs.usbas = new List<int>() { 4, 4, 4, 4 };

        SmartDockDeploymentApp.Utils.UsbCInfo info = new SmartDockDeploymentApp.Utils.UsbCInfo() { st = 4 };
        SmartDockDeploymentApp.Utils.UsbCInfo info2 = new SmartDockDeploymentApp.Utils.UsbCInfo() { st = 4 };

        devs.usbcs = new List<SmartDockDeploymentApp.Utils.UsbCInfo>() { info, info2 };

        devs.eths = new List<int>() { 4 };

        devs.audios = new List<int>() { 0 };

        devs.hdmis = new List<int>() { 4 };

        devs.dps = new List<int>() { 4 };

        s.data.Add(devs);

        string str = JsonConvert.SerializeObject(s);

        await SmartDockSDK.Instance?.Set_Control_Dock(SmartDockSDK.Instance?.DockNaviSite.Docks[0], str);
    }


    #endregion



    #endregion

}
