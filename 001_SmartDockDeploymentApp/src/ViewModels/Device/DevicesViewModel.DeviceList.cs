using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Compatibility;
using CommunityToolkit.Maui.Alerts;
using System;
using Realms;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using SmartDockShared;
using SmartDockShared.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;



#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
#elif ANDROID
using Android.Content.Res;
using static Android.Icu.Text.CaseMap;
using Android.Net.Wifi;
using static Java.Util.Jar.Attributes;
using Android.Content.PM;
using Android.Media.Audiofx;
using Android.Media;
using Android.Net.Ethernet;
#endif





namespace SmartDockDeploymentApp.ViewModels.Device;


public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{


    private async void NetDiagWatchdog_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (isNetDiagRunning)
            return;

        // 如果最近 20 秒內有 API 請求 → 代表正常 → 不做診斷
        var diff = DateTime.Now - LastApiRequestTime;
        if (diff.TotalSeconds < NetDiagIdleSeconds)
            return;

        // 如果正在 bind / autobind → 也不做診斷（避免誤殺）
        if (isAutoRebinding)
            return;

        isNetDiagRunning = true;

        try
        {
            // 停止 timer（避免重入）
            if (NetDiagWatchdog != null)
                NetDiagWatchdog.Enabled = false;

            // MAIN THREAD：讀 ServerIP + List<Dock>
            List<string> dockIPs = new List<string>();
            string serverIP = "";

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                serverIP = ServerIP;
                var docks = SmartDockSDK.Instance?.DockNaviSite?.Docks;
                if (docks == null)
                    return;

                foreach (var d in docks)
                {
                    if (!d.MQTTStatus.HasValue)
                    {
                        continue;
                    }
                    if (d.MQTTStatus.Value==false)
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(d.IPAddress))
                    {
                        continue;
                    }
                    dockIPs.Add(d.IPAddress);
                    
                }
            });

            if (dockIPs.Count == 0)
                return;

            await SmartDockDeploymentApp.Utils.NetworkDiagnosticHelper.RunAsync(
                serverIP,
                dockIPs,
                $"No API request for {NetDiagIdleSeconds}s after Bind / AutoRebind"
            );
        }
        catch (Exception)
        {
            // watchdog 不可因為診斷失敗而爆炸
        }
        finally
        {
            isNetDiagRunning = false;
        }
    }



    async Task ChangeDockStatustoUI(List<Dock> docks, SmartDockShared.Snmp.DiscoveredDevice[] discoveredDevices, string _word)
    {
        if (docks == null || docks.Count == 0)
            return;
        if (discoveredDevices == null || discoveredDevices.Length == 0)
            return;
        
        if (_word == null)
            _word = "";


        var dockMap = docks
               .Where(d => d.UUID != null)
               .GroupBy(d => d.UUID)
               .Select(g => g.First())
               .ToDictionary(d => d.UUID);

        // 2. 交集：discoveredDevices 中能映射到 docks 的 Dock
        var result = discoveredDevices
           .Where(d =>
           {
               var uuid = d.Variable.UUID;
               return uuid != null && dockMap.ContainsKey(uuid.ToString());
           })
           .Select(d => dockMap[d.Variable.UUID.ToString()])
           .ToList();

        if (result == null || result.Count == 0)
            return;


        await result[0].UpdateData_ConnectStatusUIAsync(result, _word); //找到該設備將其頁面顯示為綠色對號
        

    }

    /// <summary>
    /// 依據連線成功與否，更新畫面
    /// </summary>
    /// <param name="dictionary"></param>
    /// <param name="docks"></param>
    /// <param name="_word"></param>
    /// <returns></returns>
    async Task ChangeDockStatustoUI(Dictionary<Guid, Exception> dictionary,List<Dock> docks, string _word)
    {
        if (dictionary == null || dictionary.Count == 0)
            return;
               
        if (_word == null)
            _word = "";
        try
        {
            var results = dictionary
               .Select(kvp =>
                  docks.FirstOrDefault(item => item.UUID == kvp.Key.ToString()))
               .Where(d => d != null)
               .ToList();

            if (results != null && results.Count > 0)
            {
                await results[0].UpdateData_ConnectStatusUIAsync(results, addDeviceFailedString);
            }


        }
        catch
        {

        }
    }

/// <summary>
/// 當選擇的站點變更時，重新載入設備。
/// </summary>
    protected override async void OnSelectedSiteChangedAsync()
    {

        LoadDevicesAsync();
    }


    private Task LoadDevicesAsync()
    {
        devicesNotifyToken?.Dispose();
        try
        {

            devicesNotifyToken = SmartDockSDK.Instance.DockNaviSite?.Docks.SubscribeForNotifications((sender, e) =>
            {
                // 情形一：當 Devices 被 reassign (例如重新指定到新的 IRealmCollection)
                if (e == null || !sender.Any())
                {
                    // 情形一：整個集合被重新指定 (initial snapshot 或重建)
                    Devices.Clear();
                    Devices.AddRange(sender);
                }
                else
                {

                    // 情形二：集合內容有變化（insert / modify / delete）
                    foreach (var index in e.DeletedIndices.OrderByDescending(i => i))
                    {
                        Devices.RemoveAt(index);
                    }


                    foreach (var index in e.InsertedIndices)
                    {
                        Devices.Insert(index, sender[index]);
                    }


                    foreach (var index in e.ModifiedIndices)
                    {
                        // 更新該項目：可以是直接覆蓋
                        var modifiedDock = sender[index];

                        if (Devices == null)
                            return;
                        if (index >= Devices.Count)
                            return;

                        Devices.RemoveAt(index);
                        Devices.Insert(index, modifiedDock);

                    }


                }
                
                _ = ApplyFilter();
            });
           
        }
        catch
        {

        }
        try
        {
            SmartDockSDK.Instance.DockNaviSite?.Check_Restful_and_Realm_Data_Correct();
        }
        catch
        {

        }



        return Task.CompletedTask;
    }




    private Task ApplyFilter()
    {
        try
        {
            var filtered = Devices
            .Where(item =>
                  (SelectModel == null || SelectModel == allString || DeviceModelHelper.Get_DeviceModelRealName(item.Model) == SelectModel))
            .Where(item =>
                  (SelectOnline == null || SelectOnline == allString || (item.MQTTStatus.Value ? offLineString : onLineString) == SelectOnline))
            .Where(item => //in use
                  (SelectInUse == null || SelectInUse == allString
                       || (SelectInUse == inUseString && item.Status.IsOnline && item.Status.IsEnabled && item.Status.IsConnected)  //if the state is powered on and connected , default is IsEnable and IsConnected are false
                       || (SelectInUse == notInUseString && (!item.Status.IsOnline || !item.Status.IsEnabled || !item.Status.IsConnected))))//if the state is powered off or not connected
            .Where(item => //power
                  (SelectPower == null || SelectPower == allString
                       || (SelectPower == powerOnString && item.Status.IsOnline && item.Status.IsEnabled)
                       || (SelectPower == powerOffString && item.Status.IsOnline && !item.Status.IsEnabled)
                       || (SelectPower == powerOffString && !item.Status.IsOnline)))
            .Where(item => string.IsNullOrEmpty(SearchWord)
                   || item.Name.Contains(SearchWord, StringComparison.CurrentCultureIgnoreCase)
                   || item.SerialNo.Contains(SearchWord, StringComparison.CurrentCultureIgnoreCase)
                   || item.MACAddresses.Any(a => a.MACAddress.Contains(SearchWord, StringComparison.CurrentCultureIgnoreCase)))
            .Where(item =>// USB
                  (SelectUSB == null || SelectUSB == allString
                   || (SelectUSB == idleString && item.Status?.Ports.Where(p => p.PortType == PortType.Usb).All(p => !p.IsConnected) == true)
                   || (SelectUSB == inUseString && item.Status?.Ports.Where(p => p.PortType == PortType.Usb).Any(p => p.IsConnected) == true)))
            .Where(item => //video
                  (SelectVideo == null || SelectVideo == allString
                   || (SelectVideo == idleString && item.Status?.Ports.Where(p => p.PortType == PortType.Display).All(p => !p.IsConnected) == true)
                   || (SelectVideo == inUseString && item.Status?.Ports.Where(p => p.PortType == PortType.Display).Any(p => p.IsConnected) == true)))
            .Where(item => //audio
                  (SelectAudio == null || SelectAudio == allString
                   || (SelectAudio == idleString && item.Status?.Ports.Where(p => p.PortType == PortType.Audio).All(p => !p.IsConnected) == true)
                   || (SelectAudio == inUseString && item.Status?.Ports.Where(p => p.PortType == PortType.Audio).Any(p => p.IsConnected) == true)))
            .Where(item => //ethernet
                  (SelectEthernet == null || SelectEthernet == allString
                   || (SelectEthernet == idleString && item.Status?.Ports.Where(p => p.PortType == PortType.Ethernet).All(p => !p.IsConnected) == true)
                   || (SelectEthernet == inUseString && item.Status?.Ports.Where(p => p.PortType == PortType.Ethernet).Any(p => p.IsConnected) == true)))
              .Where(item => //firmware ver
                  (SelectFirmwareVersion == null || SelectFirmwareVersion == allString || SelectFirmwareVersion == item.FirmwareMainVer))
              .Where(item => //firmware status
                  (SelectFirmwareStatus == null || SelectFirmwareStatus == allString || SelectFirmwareStatus == item.CustomUpgradeStatus));

            // 如果未變化，就直接回傳
            if (FilteredDevices.SequenceEqual(filtered))
            {
                return Task.CompletedTask;
            }

            // 清空並重建 FilteredDevices
            FilteredDevices.Clear();
            foreach (var device in filtered)
            {
                FilteredDevices.Add(device);
            }

            AllDevicesCount = Devices.Count;
            try
            {

                InUseDevicesCount = Devices.Where(item => item.Status.IsOnline).Count();
            }
            catch
            {

            }
            RefreshPageSwitcher(PageValueOfDevices);
            
            return Task.CompletedTask;
        }
        catch (Exception)
        {
            FilteredDevices.Clear();
            foreach (var device in Devices)
            {
                FilteredDevices.Add(device);
            }
            return Task.CompletedTask;
            
        }
        
        
    }


   
    public void Language_Initial()
    {
        bindDeviceString = App.LocManager["DevicePage_BindDevice"];
        connectingString = App.LocManager["DevicePage_Connecting"];
        allString=App.LocManager["DevicePage_All"];
        modelString = App.LocManager["DevicePage_Model"];
        onLineString = App.LocManager["DevicePage_Online"];
        offLineString = App.LocManager["DevicePage_Offline"];
        inUseString = App.LocManager["DevicePage_InUse"];
        notInUseString = App.LocManager["DevicePage_NotInUse"];
        powerOnString = App.LocManager["DevicePage_PowerOn"];
        powerOffString = App.LocManager["DevicePage_PowerOff"];
        idleString = App.LocManager["DevicePage_Idle"];
        noFirmwarePackageString = App.LocManager["DevicePage_NoFirmwarePackage"];
        upgradableString = App.LocManager["DevicePage_upgradable"];
        upToDateString=App.LocManager["DevicePage_UpToDate"];
        powerString = App.LocManager["DevicePage_Power"];
        cancelString = App.LocManager["DevicePage_Calcel"];
        oKString = App.LocManager["WelcomPage_OK"];
        uSBString = App.LocManager["DevicePage_USB"];
        videoString = App.LocManager["DevicePage_Video"];
        audioString = App.LocManager["DevicePage_Audio"];
        ethernetString = App.LocManager["DevicePage_Ethernet"];
        firmwareVerString = App.LocManager["DevicePage_FirmwareVer"];
        firmwareStatusString = App.LocManager["DevicePage_FirmwareStatus"];
        rebindingString = App.LocManager["DevicePage_Rebinding"];
        rebindingProccessString = App.LocManager["DevicePage_RebindingProccess"];
        warningString = "";
        discoveredString = App.LocManager["DevicePage_Discovered"];
        busyConnectingString = App.LocManager["DevicePage_BusyConnecting"];
        noDockString = App.LocManager["DevicePage_NoDock"];

        sendDataString = App.LocManager["DevicePage_SendData"];
        awaitingResponseString = App.LocManager["DevicePage_AwaitingResponse"];
        failedString = App.LocManager["DevicePage_Failed"];
        addDeviceFailedString = App.LocManager["DevicePage_AddDeviceFail"];
        navigationErrorString = App.LocManager["DevicePage_NavigationError"];
        deleteDeviceNoticeString = BrandManagerNS.BrandManager.GetDeleteDeviceNoticeString();
        fileNameString = App.LocManager["DevicePage_FileName"];
        saveString = App.LocManager["DevicePage_Save"];
        successfulString = App.LocManager["DevicePage_Successful"];
        exportSuccessMessageString = App.LocManager["DevicePage_ExportSuccessMessage"];
        selectOneDeviceString = App.LocManager["DevicePage_SelectOneDevice"];

        noticeString = App.LocManager["DevicePage_Notice"];
        rebindingOfflineInString = App.LocManager["DevicePage_RebindingOfflineIn"];
        
        mQTTCertFailString = App.LocManager["StartPage_MQTTCertFail"];
        mQTTServerErrorString = App.LocManager["StartPage_MQTTServerError"];
        mQTTClientErrorString = App.LocManager["mQTTClientErrorString"];
        restfulAPIFailString = App.LocManager["StartPage_RestfulAPIFail"];
        selectaModelFirstString = App.LocManager["DeviceDetailPage_SelectModelFirst"];
        serverIPAutoChangeFailString = App.LocManager["ServerIPAutoChangePage_SwitchFail"];
        rebindDoneString = App.LocManager["ServerIPAutoChangePage_RebindDone"];
        rebindNoDockString = App.LocManager["ServerIPAutoChangePage_RebindNoDock"];
        rebindBusyDockString = App.LocManager["ServerIPAutoChangePage_RebindBusyDock"];
        allDevicesConnectedString = App.LocManager["ServerIPAutoChangePage_AllConnected"];
        selectedLogInfoAlertString = App.LocManager["DevicePage_SelectedLogInfoAlert"];
        waitingLogInfo = App.LocManager["DevicePage_WaitingLogInfo"];
        debugPlusCommitString = App.LocManager["DevicePage_DebugPlusCommit"];
        debugPlusCommitMessageString = App.LocManager["DevicePage_DebugPlusCommitMessage"];
        serverChangedString = App.LocManager["DevicePage_ServerChanged"];
        serverChangedTo = App.LocManager["DevicePage_ServerChangedTo"];

        BtnBindDevice = bindDeviceString;
           

    }

    public void RefreshLanguageOfXAMLCS()
    {

        LanguageEvent?.Invoke(this, EventArgs.Empty);
    }


    
     public void RefreshFilterForLanguageEvent()
    {

        SelectModel = allString;
        SelectOnline = allString;
        SelectInUse = allString;
        SelectPower = allString;
        SelectUSB = allString;
        SelectVideo = allString;
        SelectAudio = allString;
        SelectEthernet = allString;
        SelectFirmwareVersion = allString;
        SelectFirmwareStatus = allString;
        SearchWord = "";
        ApplyFilter();
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await SmartDockSDK.Instance.DockNaviSite?.SetAllDevicesOfflineWordAsync();
        });

    }


    private void NetworkMonitor_NetworkMonitorEvent(bool anyInterface, bool interfaceIsUp, bool interfaceHasIP, bool sameIP, System.Net.IPAddress iPAddress)
    {
        InterfaceIsOK = anyInterface && interfaceIsUp && interfaceHasIP && sameIP;

        if (topProgressBusy)
            return;

        // 網卡正常 → 一定要設為綠色
        if (InterfaceIsOK)
        {
            Img_InterfaceStatus = "lasttimeapp.png";   // 無底色
            return;
        }

        // 網卡不正常 → 標紅底
        Img_InterfaceStatus = "lasttimeappred.png";   // 紅色
    }



    private void StartTopProgress(TopProgressPhase phase, string text)
    {
        topProgressBusy = true;
        topProgressPhase = phase;
        topProgressWriteRatio = 0;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TopProgressValue = 0;
            TopProgressText = text;
            TopProgressColor = Get_Resources_Color("Primary500");
            TopProgressVisible = true;
        });

        if (TopProgressPoller == null)
        {
            TopProgressPoller = new System.Timers.Timer(TopProgressPollMilliseconds);
            TopProgressPoller.Elapsed += TopProgressPoller_Elapsed;
            TopProgressPoller.AutoReset = true;
        }
        TopProgressPoller.Enabled = true;
    }

    private void SetTopProgressPhase(TopProgressPhase phase)
    {
        topProgressPhase = phase;
    }

    private void SetTopProgress(double value, string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!TopProgressVisible)
                return;
            if (value > TopProgressValue)
                TopProgressValue = value;
            TopProgressText = text;
        });
    }

    private async void FinishTopProgress(bool success)
    {
        try
        {
            topProgressBusy = false;
            topProgressPhase = TopProgressPhase.None;
            if (TopProgressPoller != null)
                TopProgressPoller.Enabled = false;

            ServerIconPulseEvent?.Invoke(this, false);
            RefreshInterfaceStatusImage(); // 恢復實際網卡狀態圖示
            if (!TopProgressVisible)
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                TopProgressValue = 1;
                TopProgressText = success ? topProgressDoneWord : topProgressIncompleteWord;
                TopProgressColor = success
                    ? Get_Resources_Color("StatusSuccess700")
                    : Get_Resources_Color("StatusError300");
            });
            await Task.Delay(3000);
            TopProgressFadeOutEvent?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }

    private void RefreshInterfaceStatusImage()
    {
        try
        {
            SmartDockDeploymentApp.Utils.NetworkMonitor.GetInterfaceStatus(
                out bool anyInterface, out bool interfaceIsUp, out bool interfaceHasIP, out bool sameIP, out _);
            InterfaceIsOK = anyInterface && interfaceIsUp && interfaceHasIP && sameIP;
            Img_InterfaceStatus = InterfaceIsOK ? "lasttimeapp.png" : "lasttimeappred.png";
        }
        catch { }
    }

    private void TopProgressPoller_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            if (!TopProgressVisible)
                return;

            double ratio;
            string text;
            switch (topProgressPhase)
            {
                case TopProgressPhase.Restart:
                    ratio = 0;
                    text = topProgressRestartWord;
                    break;
                case TopProgressPhase.Bind:
                    ratio = GetDeviceConnectRatio();
                    text = $"Bind {GetDeviceConnectedCount()}/{deviceConnectTotal}";
                    break;
                case TopProgressPhase.WaitConnect:
                    ratio = GetDeviceConnectRatio() * 0.5;
                    text = $"Wait {GetDeviceConnectedCount()}/{deviceConnectTotal} {AutoRebindCount}s";
                    break;
                case TopProgressPhase.Scan:
                    int scanRatio = RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres;
                    if (scanRatio < 0) scanRatio = 0;
                    if (scanRatio > 100) scanRatio = 100;
                    ratio = 0.5 + scanRatio / 100.0 * 0.35;
                    text = $"Scan {scanRatio}%";
                    break;
                case TopProgressPhase.Write:
                    ratio = 0.85 + topProgressWriteRatio * 0.05;
                    text = topProgressWriteWord;
                    break;
                case TopProgressPhase.Reconnect:
                    ratio = 0.9 + GetDeviceConnectRatio() * 0.1;
                    text = $"Connect {GetDeviceConnectedCount()}/{deviceConnectTotal}";
                    break;
                default:
                    return;
            }
            SetTopProgress(ratio, text);
        }
        catch { }
    }
}
