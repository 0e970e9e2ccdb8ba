using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net;
using SmartDockDeploymentApp.Models;
using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
#if WINDOWS
using WindowMonitorNS;
#endif
using static SmartDockDeploymentApp.Utils.PinCheck;
using Microsoft.Maui.Storage;
using RestfulAPI_SimDatabase;
using System.Threading.Tasks;
using System.Timers;

namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    // The one-shot timer armed by StartAutoRebind: run the rebind on the main thread (it shows alerts).
    private async void AutoRebindProccess_Elapsed(object sender, ElapsedEventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(AutoReBind);
    }

    [RelayCommand]
    async Task AutoReBind()
    {
        var allDone = false;
        var oldServerIPAddress = (IPAddress)null;
        var MQTTOfflineDeviceArray = new List<Dock>();
        var subnet_list = new List<Custom_IP>();
        var endTime = DateTime.Now.AddSeconds(20);
        var maxEndTime = DateTime.Now.AddSeconds(60 * 3);
        var skipConfirm = autoRebindSkipConfirm;
        var showResult = autoRebindShowResult;
        var resultText = "";
        var resultNetworkDiagnostic = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(autoRebindOldServerIP))
            {
                IPAddress.TryParse(autoRebindOldServerIP, out oldServerIPAddress);
            }

            autoRebindSkipConfirm = false;
            autoRebindShowResult = false;
            autoRebindOldServerIP = null;
            // A stop asked of an earlier run does not stop this one (StartAutoRebind clears it itself).
            if (!isAutoRebinding)
            {
                stopServerChangeProces = false;
            }

            if (SmartDockSDK.Instance.DockNaviSite.Docks == null || SmartDockSDK.Instance.DockNaviSite.Docks.Count == 0)
            {
                return;
            }

            // Wait Disconnect and  wait for reconnecting
            while (true)
            {
                SyncDeviceConnectFromDockStatus();
                // Finish
                if (SmartDockSDK.Instance.DockNaviSite.Docks.All(item => item.MQTTStatus != null && item.MQTTStatus == false))
                {
                    resultText = allDevicesConnectedString;
                    resultNetworkDiagnostic = true;
                    allDone = true;
                    return;
                }
                await Task.Delay(10);
                // Save time
                var apiRequestTime = LastApiRequestTime.AddSeconds(20);
                if (apiRequestTime > endTime && apiRequestTime < maxEndTime)
                    endTime = apiRequestTime;
                AutoRebindCount = (int)(endTime - DateTime.Now).TotalSeconds;
                AutoRebindCountString = rebindingOfflineInString + AutoRebindCount + "s.";
                if (AutoRebindCount < 0)
                {
                    AutoRebindCount = 0;
                    break;
                }
                else if (DateTime.Now > maxEndTime)
                {
                    AutoRebindCount = 0;
                    break;
                }
                else if (stopServerChangeProces)
                {
                    return;
                }
            }
            AutoRebindCount = 0;

            // Notify close prompt box page event
            RebindNoticeClosePageEvent?.Invoke(this, EventArgs.Empty);
            // Start rebind
            IsConnectWaiting = false;
            IsRebinding = true;
            var items = SmartDockSDK.Instance.DockNaviSite.Docks;
            MQTTOfflineDeviceArray = items.Where(_item => _item.MQTTStatus != false).ToList(); // 如果是MQTT離線會被歸類在這裡
            var all_offline_ip_list = new List<Dock>();
            foreach (Dock item in MQTTOfflineDeviceArray)
            {
                // Does not support IPV6 yet
                if (IPAddress.TryParse(item.IPAddress, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    all_offline_ip_list.Add(item);
                    var sub_ip = new Custom_IP(item.IPAddress);
                    sub_ip.HostID_Range_1 = 1;
                    sub_ip.HostID_Range_2 = byte.MaxValue - 1;
                    if (subnet_list.FirstOrDefault(_item => _item.Subnet == sub_ip.Subnet) == null)
                    {
                        subnet_list.Add(sub_ip);
                    }
                }
            }
            MQTTOfflineDeviceArray = all_offline_ip_list;
            if (subnet_list.Count == 0)
            {
                resultText = rebindNoDockString;
                return;
            }
            else
            {
                // Prompt whether need rebind
                if (!skipConfirm && await Shell.Current.CurrentPage.DisplayAlert("", rebindingProccessString, cancelString, oKString))
                {
                    return;
                }
                // Rebinding
                foreach (var item in MQTTOfflineDeviceArray)
                {
                    try
                    {
                        // 這裡把Dock的狀態更新到UI，但有可能還是offline，因為底下正要開始搜尋Device去rebind
                        await item.UpdateData_ConnectStatusUIAsync($"{rebindingString}...");
                    }
                    catch { }
                }

                // find the advertisementDockArray_Array
                var downDockCanceller = new CancellationTokenSource();
                var allDevice = new List<DiscoveredDevice>();
                var allDevice_Busy = new List<DiscoveredDevice>();
                SnmpManager.Clear_IP_And_CommunityString();
                Custom_IP.IP_Counter = 0;
                Custom_IP.AllIPQuantity = 0;
                for (int i = 0; i < subnet_list.Count; i++)
                {
                    Custom_IP.AllIPQuantity = Custom_IP.AllIPQuantity + subnet_list[i].ThisIPQuantity;
                }
                SimulationDatabase.Scanning_Progres = 0;
                SetTopProgressPhase(TopProgressPhase.Scan);
                for (int i = 0; i < subnet_list.Count; i++)
                {
                    DiscoveredDevice[] foundDevices = await SmartDockDeploymentApp.BrandManagerNS.BrandManager.SnmpManager1.DiscoverDevicesAsync(downDockCanceller.Token, subnet_list[i], PinCheck1.PinCode);
                    if (foundDevices.Any())
                    {
                        allDevice.AddRange(foundDevices.Where(d => d.Variable.Users == null || d.Variable.Users == 0));
                        allDevice_Busy.AddRange(foundDevices.Where(d => d.Variable.Users != null && d.Variable.Users > 0));
                    }
                }

                Utils.NetworkDiagnosticHelper.LogDiscovered(allDevice, "AutoRebind Scan");
                Utils.NetworkDiagnosticHelper.LogDiscovered(allDevice_Busy, "AutoRebind Scan (Busy)");
                DiagnosticLog.Write("-", "Rebind Scan", $"{allDevice.Count} rebindable, {allDevice_Busy.Count} busy",
                    $"Scanned {subnet_list.Count} subnet range(s) taken from the last known IP of the offline devices. " +
                    $"A device that moved to another subnet at the same time as the host cannot be found here, because the " +
                    $"APP has no way to guess its new subnet.");
                if (!allDevice.Any())
                    throw new InvalidOperationException(allDevice_Busy.Any() ? rebindBusyDockString : noDockString);

                await ChangeDockStatustoUI(MQTTOfflineDeviceArray, allDevice.ToArray(), discoveredString);

                await ChangeDockStatustoUI(MQTTOfflineDeviceArray, allDevice_Busy.ToArray(), busyConnectingString);

                allDevice.RemoveAll(d => !SmartDockSDK.Instance.DockNaviSite.Docks.Any(x => x.UUID == d.Variable.UUID.ToString()));
                if (!allDevice.Any())
                    throw new InvalidOperationException(noDockString);

                SmartDockSDK.Discovereds = allDevice.ToArray();
                await Task.Delay(2000);

                // 重設 rebind
                var rebindCanceller = new CancellationTokenSource();
                var response = Enumerable.Repeat(true, SmartDockSDK.Discovereds.Length).ToList();

                SetTopProgressPhase(TopProgressPhase.Write);
                await SmartDockSDK.Instance.DockNaviSite.SetClearFlagCmd(SmartDockSDK.Discovereds, response, (num) =>
                {
                    topProgressWriteRatio = SmartDockSDK.Discovereds.Length == 0 ? 0 : (double)num / SmartDockSDK.Discovereds.Length * 0.5;
                });
                await ChangeDockStatustoUI(MQTTOfflineDeviceArray, SmartDockSDK.Discovereds, sendDataString);

                // Wait the device restart agent procedure
                await Task.Delay(5000);

                // Lock MQTT手動註冊事件
                await MQTTnet.Samples.Server.Server_Simple_Samples.LockMQTTInterceptingAsync();

                try
                {
                    var (_, failedDevices) = await SmartDockSDK.Instance.DockNaviSite.StartAddDevicesAsync(SmartDockSDK.Discovereds, response, PinCheck1.PinCode, rebindCanceller.Token,
                        (num) =>
                        {
                            topProgressWriteRatio = SmartDockSDK.Discovereds.Length == 0 ? 1 : 0.5 + (double)num / SmartDockSDK.Discovereds.Length * 0.5;
                        });
                    await ChangeDockStatustoUI(MQTTOfflineDeviceArray, SmartDockSDK.Discovereds, awaitingResponseString);
                    await ChangeDockStatustoUI(failedDevices, MQTTOfflineDeviceArray, failedString);

                    // ── AutoRebind 完成：呈現成功更新的台數 ──
                    resultText = rebindDoneString + (SmartDockSDK.Discovereds.Length - failedDevices.Count);
                    resultNetworkDiagnostic = true;

                    // ── Diagnostic: 實際寫入 server_url 的數量，與「重綁裝置總數」分開記錄 ──
                    DiagnosticLog.Write("-", "Rebind Write",
                        $"{SmartDockSDK.Discovereds.Length - failedDevices.Count} of {SmartDockSDK.Discovereds.Length} written",
                        $"PinCode, ServerUrl and DeviceKey were rewritten over SNMP with the new server address. " +
                        $"The binding credential itself is the DeviceKey plus the generated certificate, not the IP. " +
                        $"What is tied to the IP is the ServerUrl stored inside the device, which is why a host IP change forces this rewrite.");
                }
                catch (Exception ex)
                {
                    resultText = ex.Message;
                }
                finally
                {
                    await MQTTnet.Samples.Server.Server_Simple_Samples.UnLockMQTTInterceptingAsync();
                }

                // Check
                SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();
                // Save 'URLaddress_kvp' and 'auth_EndPoint_Array'
                SimulationDatabase.Save_RestfulAPI_Endpoint();

                var allUUID = new List<string>();
                foreach (var item in SmartDockSDK.Discovereds)
                {
                    allUUID.Add(item.Variable.UUID.ToString());
                }
                ResetDeviceConnectProgress(allUUID, allUUID.Count, false);
                SetTopProgressPhase(TopProgressPhase.Reconnect);

                // 每輪等待後看 LastApiRequestTime 是否夠新，夠新就往後延長 20 秒，否則封頂。
                LastApiRequestTime = DateTime.Now;                           // 讓等待計時只看「重連後」的請求
                var waitUntil = DateTime.Now.AddSeconds(20);                 // 靜止偵測：20 秒內沒有新的 Rest Api 請求
                var maxWaitUntil = DateTime.Now.AddSeconds(60 * 3);          // 硬上限 3 分鐘

                while (true)
                {
                    SyncDeviceConnectFromDockStatus();

                    if (AllDeviceConnected())
                        break;

                    await Task.Delay(50);

                    // 每輪先拿目前最新的 LastApiRequestTime 往後延長，再判斷是否該停
                    var apiWaitUntil = LastApiRequestTime.AddSeconds(20);
                    if (apiWaitUntil > waitUntil && apiWaitUntil < maxWaitUntil)
                        waitUntil = apiWaitUntil;

                    if (DateTime.Now > waitUntil || DateTime.Now > maxWaitUntil || stopServerChangeProces)
                        break;
                }

                SyncDeviceConnectFromDockStatus();
                allDone = AllDeviceConnected();

                // ── Diagnostic: 等 MQTT 重連到底是否成功。用來區分「寫入失敗」與「APP→裝置可達、裝置→APP 不可達」 ──
                DiagnosticLog.Write("-", "Rebind Reconnect",
                    $"{GetDeviceConnectedCount()} of {allUUID.Count} came back",
                    allDone
                        ? "Every rebound device reconnected, so the whole path works with the new address."
                        : $"Some devices were written successfully but never connected back. " +
                        $"The APP to device direction works (SNMP write succeeded), so the problem is " +
                        $"the device to APP direction. A network diagnostic will run about 20s later " +
                        $"for the devices that are still offline, and its Return Path lines will appear below.");
                downDockCanceller = null;
                allDevice = null;
                allDevice_Busy = null;
                rebindCanceller = null;
                response = null;
                allUUID = null;
            }
        }
        catch (Exception ex)
        {
            if (string.IsNullOrWhiteSpace(resultText))
            {
                // ── AutoRebind 失敗訊息 ──
                resultText = ex.Message == noDockString ? rebindNoDockString : ex.Message;
            }
        }
        finally
        {
            if (MQTTOfflineDeviceArray != null && MQTTOfflineDeviceArray.Count > 0)
            {
                try
                {
                    await MQTTOfflineDeviceArray[0].UpdateData_ConnectStatusUIAsync(MQTTOfflineDeviceArray, offLineString);
                }
                catch { }
            }
            isAutoRebinding = false;
            IsConnectWaiting = false;
            IsRebinding = false;
            AutoRebindProccess?.Enabled = false;
            AutoRebindCount = 0;
            // Notify close prompt box page event
            RebindNoticeClosePageEvent?.Invoke(this, EventArgs.Empty);
            FinishTopProgress(allDone);
            if (showResult && !resultNetworkDiagnostic && !string.IsNullOrWhiteSpace(resultText))
            {
                try
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", resultText, oKString);
                }
                catch { }
            }
            ArmNetworkDiagnostic(true);
        }
    }
}
