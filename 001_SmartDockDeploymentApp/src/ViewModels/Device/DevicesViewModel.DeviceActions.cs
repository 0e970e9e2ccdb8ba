/*
 * Drives the device page's user actions and its recovery from a change of server network address.
 * A manual interface choice arrives either from the interface-status command's popup or from an
 * awaited popup task. It ends in StartRebindAfterManualSwitch, which screens out blank or
 * unchanged addresses and a rebind already in progress before StartAutoRebind sets shared flags
 * and arms a one-shot 500 ms timer. ARP results feed UpdateDockIPFromArpHitsAsync, which repoints
 * docks by Ethernet MAC. The relay commands swap paired busy/idle button flags and, while
 * isAutoRebinding is set, most raise RebindNoticePopPageEvent and return instead. Popups opened by
 * MessagingCenter messages are awaited through TaskCompletionSource fields that the page completes
 * via BatchControlClosed and DeviceDetailClosed.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using ZallaTia.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using MQTTnet.Samples.Server;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Web.Services;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using System.Xml.Serialization;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        //Start the rebinding once the user has picked an address by hand ---------------------
        //No ARP check is done here: the user knows which network he picked,
        //and ARP cannot see devices behind a router.
        private bool StartRebindAfterManualSwitch(string oldServerIP, string newServerIP)
        {
            // The result is true only when a rebind is running after the call. Both callers use it
            // to pick the session-end tag "ManualRebindStarted" or "ManualNoRebind". Any exception
            // is swallowed and reported as false, so a failure here shows up as "ManualNoRebind".
            try
            {
                if (string.IsNullOrWhiteSpace(newServerIP))
                {
                    return false;
                }
                // Exact string comparison. In ImgInterfaceStatus the old address is "" when
                // RestfulAPI_ServerIP.ServerIP is null, so any picked address then counts as a
                // change.
                if (oldServerIP == newServerIP)
                {
                    NetworkRecoveryLog.Write("Manual", $"The address did not change ({newServerIP}), the devices can still reach the APP, no rebinding is needed.");
                    return false;
                }
                // StartAutoRebind has the same guard, but checking it here first lets the log say
                // why nothing started and lets the method return false without touching any rebind
                // state.
                if (isAutoRebinding)
                {
                    NetworkRecoveryLog.Write("Manual", "A rebinding is already running, nothing more to start.");
                    return false;
                }
                NetworkRecoveryLog.Write("Manual", $"The user picked {newServerIP} himself, rebinding starts without any evidence check.");
                SmartDockShared.DiagnosticLog.Write(
                    "-",
                    "Manual IP Change",
                    $"{oldServerIP} to {newServerIP}",
                    "The user switched the server address manually, so a rebinding starts to rewrite the ServerUrl of every offline device. No ARP check was done on purpose: the user knows which network he picked, and ARP cannot see devices behind a router.");
                // Passes userConfirmed = true and isIPChanged = true, which StartAutoRebind stores
                // as autoRebindSkipConfirm and autoRebindShowResult, together with the old address
                // for the timer handler. StartAutoRebind can still return early when there are no
                // docks, which is why the next line reads isAutoRebinding instead of returning
                // true.
                StartAutoRebind(true, true, oldServerIP);
                return isAutoRebinding;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Handler for the recovery popup's switch to its manual list; it only records that the
        /// background search goes on.
        /// </summary>
        private void NetworkRecoveryPopPage_ManualPageOpened(object sender, EventArgs e)
        {
            NetworkRecoveryLog.Write("Manual", "The user opened the manual interface list. The search keeps running in the background.");
        }

        /// <summary>
        /// Awaits the recovery popup's result, which should be a (bool success, string text) tuple,
        /// and applies a successful pick. Each return path writes a session-end entry to
        /// NetworkRecoveryLog. On success the entry's tag comes from StartRebindAfterManualSwitch.
        /// </summary>
        private async Task FinishManualNetworkSelectionAsync(Task<object> popupTask, string oldServerIP)
        {
            object resultObj = null;
            try
            {
                // A null task and an exception thrown by the popup both leave resultObj null, so
                // they take the same "closed without picking" path as a real cancel.
                if (popupTask != null)
                {
                    resultObj = await popupTask;
                }
            }
            catch (Exception) { }

            if (resultObj == null)
            {
                NetworkRecoveryLog.WriteSessionEnd("GaveUp", "The user closed the window without picking an interface. The devices stay offline until the user picks one from the computer icon.");
                Img_InterfaceStatus = "lasttimeappred.png";
                return;
            }

            // The shape is checked first because the tuple cast on the line after would otherwise
            // throw on an unexpected popup result.
            if (resultObj is not System.Runtime.CompilerServices.ITuple _tuple ||
                _tuple.Length != 2 ||
                _tuple[0] is not bool ||
                _tuple[1] is not string)
            {
                NetworkRecoveryLog.WriteSessionEnd("GaveUp", "The manual list returned an unexpected result.");
                Img_InterfaceStatus = "lasttimeappred.png";
                return;
            }
            var (_isSuccess, _selectedIP) = ((bool, string))resultObj;

            // On failure the string half carries a message for the user rather than an address, so
            // it is logged and shown as alert text.
            if (!_isSuccess)
            {
                NetworkRecoveryLog.WriteSessionEnd("ManualFailed", _selectedIP);
                SmartDockShared.DiagnosticLog.Write("-", "Network Recovery", "Manual selection failed", _selectedIP);
                Img_InterfaceStatus = "lasttimeappred.png";
                await Shell.Current.CurrentPage.DisplayAlert("", _selectedIP, oKString);
                return;
            }

            // Success with a blank address means the current address was picked again. The status
            // image and ServerIP are left as they were.
            if (string.IsNullOrWhiteSpace(_selectedIP))
            {
                NetworkRecoveryLog.WriteSessionEnd("ManualSameAddress", "The user picked the address the APP is already using, nothing was changed.");
                return;
            }

            // The raw pick is set first. When the target NIC reports 802.1X it is replaced by
            // RestfulAPI_ServerIP.ServerIP plus " (802.1X)", which reads the server address rather
            // than _selectedIP.
            this.ServerIP = _selectedIP;
            // With no target NIC the 802.1X flag is set back to false, so a value from an earlier
            // interface does not linger in SimulationDatabase.
            if (Utils.NetworkMonitor.TargetNICId != null)
            {
                var _dot1xInfo = Dot1xLib.Detector.GetInterfaceDetails2(Utils.NetworkMonitor.TargetNICId);
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = _dot1xInfo.Is802p1X;
                if (_dot1xInfo.Is802p1X)
                {
                    this.ServerIP = RestfulAPI_ServerIP.ServerIP.ToString() + " (802.1X)";
                }
            }
            else
            {
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = false;
            }
            Img_InterfaceStatus = "lasttimeapp.png";
            SmartDockShared.DiagnosticLog.Write("-", "Network Recovery", $"Manual selection {_selectedIP}", "The user picked the network interface manually while the APP was looking for the original network.");
            // The rebind is attempted only after ServerIP and the status image are updated. Its
            // boolean result picks the tag of the closing log entry.
            NetworkRecoveryLog.WriteSessionEnd(
                StartRebindAfterManualSwitch(oldServerIP, _selectedIP) ? "ManualRebindStarted" : "ManualNoRebind",
                $"The user switched to {_selectedIP} manually.");
        }

        //Repoint every known dock whose MAC the ARP table has now shown on a new address.
        private async Task UpdateDockIPFromArpHitsAsync(Dictionary<string, string> dockHits)
        {
            try
            {
                // Nothing to match when no ARP hits were collected; dock addresses stay as they
                // are.
                if (dockHits == null || dockHits.Count == 0)
                {
                    return;
                }
                //Each dock's MAC is matched with a single dictionary lookup.
                var _macToIP = new Dictionary<string, string>();
                foreach (var _pair in dockHits)
                {
                    _macToIP[_pair.Value] = _pair.Key;
                }
                foreach (var _dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                {
                    try
                    {
                        // The dock's MAC goes through ArpHelper.NormalizeMac, so a lookup only
                        // hits when the dockHits values use the same form. A dock whose MAC
                        // normalizes to empty is skipped.
                        var _mac = ArpHelper.NormalizeMac(_dock.EthernetMAC);
                        if (_mac.Length == 0 || !_macToIP.TryGetValue(_mac, out var _newIP))
                        {
                            continue;
                        }
                        // A dock already on the reported address is not rewritten, so only real
                        // moves are logged and stored.
                        if (_dock.IPAddress == _newIP)
                        {
                            continue;
                        }
                        NetworkRecoveryLog.Write("Update", $"Device {_dock.Name} address {_dock.IPAddress} to {_newIP}, found by MAC {_mac}.");
                        // Docks are updated one at a time. The per-dock catch lets a failure on
                        // one dock leave the rest of the loop running.
                        await _dock.UpdateData_IPAddressAsync(_newIP);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        //Snapshot of the known docks: name, IP address and Ethernet MAC.
        private List<KnownDock> GetKnownDocks()
        {
            var _list = new List<KnownDock>();
            try
            {
                // Null-safe at every level. A missing SDK, site or dock list yields an empty list
                // rather than an exception.
                if (SmartDockSDK.Instance?.DockNaviSite?.Docks == null)
                {
                    return _list;
                }
                foreach (var _dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                {
                    try
                    {
                        // Each field is made non-null. Name falls back to the UUID when blank,
                        // then to "". Example: Name "  " with UUID "D1" gives Name "D1". A dock
                        // that throws while being read is left out of the snapshot.
                        _list.Add(new KnownDock
                        {
                            Name = string.IsNullOrWhiteSpace(_dock.Name) ? (_dock.UUID ?? "") : _dock.Name,
                            IPAddress = _dock.IPAddress ?? "",
                            EthernetMAC = _dock.EthernetMAC ?? "",
                        });
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return _list;
        }

        //Whether the ServerUrl of a discovered device still points at the old server address.
        private static bool IsBoundToOldServer(DiscoveredDevice discoveredDevice, System.Net.IPAddress oldServerIPAddress)
        {
            // Without an old address nothing can be bound to it, so every device reports false.
            if (oldServerIPAddress == null)
            {
                return false;
            }
            return SnmpManager.IsServerIpInUrl(discoveredDevice.Variable.ServerUrl, oldServerIPAddress);
        }

        /// <summary>
        /// Starts the offline-device rebind countdown. Its arguments are kept in
        /// autoRebindSkipConfirm, autoRebindShowResult and autoRebindOldServerIP for the timer
        /// handler. A second call while isAutoRebinding is set, or a call with no docks, does
        /// nothing and leaves isAutoRebinding unchanged.
        /// </summary>
        private void StartAutoRebind(bool userConfirmed = false, bool isIPChanged = false, string oldServerIPString = null)
        {
            if (isAutoRebinding)
            {
                return;
            }
            if (SmartDockSDK.Instance?.DockNaviSite?.Docks == null || SmartDockSDK.Instance.DockNaviSite.Docks.Count == 0)
            {
                return;
            }

            autoRebindSkipConfirm = userConfirmed;
            autoRebindShowResult = isIPChanged;
            autoRebindOldServerIP = oldServerIPString;
            // Shared state is reset before the timer is armed, so the first Elapsed sees a cleared
            // stop flag, a fresh LastApiRequestTime and isAutoRebinding already true.
            stopServerChangeProces = false;
            LastApiRequestTime = DateTime.Now;
            isAutoRebinding = true;
            IsConnectWaiting = true;
            IsRebinding = false;
            // The counter and its label are both set to 20 so the text shown matches the count
            // from the start.
            AutoRebindCount = 20;
            AutoRebindCountString = $"{rebindingOfflineInString}20s.";
            // Device progress is reset against the full dock count, because every dock may need
            // rebinding.
            ResetDeviceConnectProgress(null, SmartDockSDK.Instance.DockNaviSite.Docks.Count, true);
            // If the top progress bar is already in use it only changes phase instead of being
            // started again.
            if (!topProgressBusy)
            {
                StartTopProgress(TopProgressPhase.WaitConnect, topProgressWaitWord);
            }
            else
            {
                SetTopProgressPhase(TopProgressPhase.WaitConnect);
            }

            // The timer is created once and reused across rebinds. With AutoReset false, each
            // Enabled = true gives a single Elapsed after 500 ms on a thread-pool thread. Further
            // ticks depend on the handler enabling it again.
            if (AutoRebindProccess == null)
            {
                AutoRebindProccess = new System.Timers.Timer(500);
                AutoRebindProccess.Elapsed += AutoRebindProccess_Elapsed;
                AutoRebindProccess.AutoReset = false;
            }
            AutoRebindProccess.Enabled = true;
        }

        /// <summary>
        /// Command behind the interface status image. It is ignored while the network is switching,
        /// and shows the rebind notice while a rebind runs. Otherwise it opens the manual interface
        /// popup and applies its (bool, string) result.
        /// </summary>
        [RelayCommand]
        private async Task ImgInterfaceStatus()
        {
            if (isNetworkSwitching)
            {
                return;
            }

            //When unconnected
            if (isAutoRebinding)
            {
                if (RebindNoticePopPageEvent != null)
                {
                    RebindNoticePopPageEvent(this, EventArgs.Empty);
                }
                return;
            }

            // Taken before the popup opens, so the old-versus-new comparison later uses the
            // address in effect before any change made from the popup.
            var _oldServerIPBeforeManualChange = RestfulAPI_ServerIP.ServerIP?.ToString() ?? "";
            // CanApplyManual lets the popup ask TryStartManualNetworkSelection whether a manual
            // pick may go ahead.
            var _manualPopup = new ServerIPCangePopPage
            {
                CanApplyManual = () => TryStartManualNetworkSelection(),
            };
            // The open popup is kept in serverIPChangePopPage and networkRecoveryClosedManualList
            // is cleared. Other code can then reach the popup and set that flag while it is open,
            // which is checked once it closes.
            serverIPChangePopPage = _manualPopup;
            networkRecoveryClosedManualList = false;
            if (isNetworkRecovering)
            {
                NetworkRecoveryLog.Write("Manual", "The user opened the manual interface list. The search keeps running in the background.");
            }
            var serverIPCangePopPageResultObj = await Shell.Current.CurrentPage.ShowPopupAsync(_manualPopup);
            serverIPChangePopPage = null;
            // When the flag was set during the popup, the found-stage alert is shown and the
            // popup's result is not applied.
            if (networkRecoveryClosedManualList)
            {
                await Shell.Current.CurrentPage.DisplayAlert("", App.LocManager["NetworkRecoveryPage_StageFound"], oKString);
                return;
            }
            // The 802.1X state is refreshed before the null-result check, so it is updated even
            // when the popup was cancelled.
            if (Utils.NetworkMonitor.TargetNICId != null)
            {
                var _dot1xInfo = Dot1xLib.Detector.GetInterfaceDetails2(Utils.NetworkMonitor.TargetNICId);
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = _dot1xInfo.Is802p1X;
                if (_dot1xInfo.Is802p1X)
                {
                    this.ServerIP = RestfulAPI_ServerIP.ServerIP.ToString() + " (802.1X)";
                }
            }
            else
            {
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = false;
            }
            if (serverIPCangePopPageResultObj == null)
            {
                return;
            }
            // Same tuple shape check as in FinishManualNetworkSelectionAsync. Here a mismatched
            // result is dropped without any log entry.
            if (serverIPCangePopPageResultObj is System.Runtime.CompilerServices.ITuple _tuple
                && _tuple.Length == 2
                && _tuple[0] is bool
                && _tuple[1] is string)
            {
                var (_isSuccess, _selectedIP) = ((bool, string))serverIPCangePopPageResultObj;
                // A failed pick shows the returned text as the message and gives the status image
                // the same value the failure paths use elsewhere.
                if (!_isSuccess)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", _selectedIP, oKString);
                    Img_InterfaceStatus = "lasttimeappred.png";
                    return;
                }
                if (string.IsNullOrWhiteSpace(_selectedIP))
                {
                    return;
                }
                Img_InterfaceStatus = "lasttimeapp.png";
                this.ServerIP = _selectedIP;
                // A recovery-log session is opened and closed around the rebind decision. The
                // closing tag comes from StartRebindAfterManualSwitch, given the address captured
                // before the popup.
                NetworkRecoveryLog.WriteSessionStart($"Manual network change. {_oldServerIPBeforeManualChange} to {_selectedIP}");
                //When a manual IP address change happens, automatic rebinding is started
                //without an ARP evidence check - the user chose the interface themselves
                NetworkRecoveryLog.WriteSessionEnd(
                    StartRebindAfterManualSwitch(_oldServerIPBeforeManualChange, _selectedIP) ? "ManualRebindStarted" : "ManualNoRebind",
                    $"The APP is now on {_selectedIP}.");
            }
        }

        /// <summary>
        /// REST callback for dock requests. It records the request time and takes the MQTT
        /// intercepting lock; the finally block releases the lock on every exit, including the
        /// early return.
        /// </summary>
        private async void DocksController_RestDockEventHandler1(Dock_Restful_API restDock)
        {
            TouchApiRequestTime();

            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                if (showConnectStatus)
                {
                    _mainThreadContext.Post(async (state) =>
                    {
                        try
                        {
                        }
                        catch
                        {
                        }
                    }, null);
                }
                return;
            }
            catch
            {
            }
            finally
            {
                // Releasing in finally keeps the lock from staying held after the return inside
                // the try.
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
        }

        /// <summary>
        /// Same pattern as the dock handler, for MQTT certificate requests: stamp the request time,
        /// then hold and release the MQTT intercepting lock.
        /// </summary>
        private async void SitemqttcertsController_RestMQTTCertsEventHandler1(string entityID)
        {
            TouchApiRequestTime();

            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                if (showConnectStatus)
                {
                    _mainThreadContext.Post(async (state) =>
                    {
                        try
                        {
                        }
                        catch
                        {
                        }
                    }, null);
                }
                return;
            }
            catch
            {
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
            return;
        }

        /// <summary>
        /// Save-to-database callback for MQTT certificates, built on the same
        /// lock-then-finally-release pattern.
        /// </summary>
        private async void SitemqttcertsController_SaveToDatabase(string entityID)
        {
            TouchApiRequestTime();

            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                if (showConnectStatus)
                {
                    _mainThreadContext.Post(async (state) =>
                    {
                        try
                        {
                        }
                        catch
                        {
                        }
                    }, null);
                }
                return;
            }
            catch
            {
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
            return;
        }

        /// <summary>
        /// MQTT info request callback. It touches the API request time and wraps its work in the
        /// MQTT intercepting lock.
        /// </summary>
        private async void RpcController_RestMQTTInfoEventHandler1(string uuid)
        {
            TouchApiRequestTime();

            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                if (showConnectStatus)
                {
                    _mainThreadContext.Post(async (state) =>
                    {
                        try
                        {
                        }
                        catch
                        {
                        }
                    }, null);
                }
                return;
            }
            catch
            {
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
            return;
        }

        /// <summary>
        /// RPC request callback, with the same request-time stamp and lock handling as the other
        /// controller handlers.
        /// </summary>
        private async void RpcController_RestRPCEventHandler1(string uuid)
        {
            TouchApiRequestTime();

            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                if (showConnectStatus)
                {
                    _mainThreadContext.Post(async (state) =>
                    {
                        try
                        {
                        }
                        catch
                        {
                        }
                    }, null);
                }
                return;
            }
            catch
            {
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
            return;
        }

        /// <summary>
        /// A dock fetched its configuration from clienIP. SystemTimerEventAsync gets the (dockID,
        /// clienIP) pair without being awaited. When connect status is shown and the address
        /// differs from ServerIP, the user is told and sent through LoadingPage.
        /// </summary>
        private void DockconfsController_RestDockconfsEventHandler1(string dockID, string clienIP)
        {
            TouchApiRequestTime();
            SystemTimerEventAsync((dockID, clienIP));

            if (showConnectStatus)
            {
                // Exact string comparison against ServerIP; a matching address means nothing
                // changed and no navigation happens.
                if (ServerIP == clienIP) return;

                // The outer post shows the alert. The inner post then queues navigation behind it,
                // so LoadingPage opens only after the alert is dismissed.
                _mainThreadContext.Post(async (state) =>
                {
                    await Shell.Current.CurrentPage.DisplayAlert(serverChangedString, serverChangedTo + ServerIP, oKString);

                    _mainThreadContext.Post(_ =>
                    {
                        try
                        {
                            var loadingPage = IPlatformApplication.Current.Services.GetService<LoadingPage>();
                            if (loadingPage?.ViewModel != null)
                            {
                                // NextPage is the notification page name with "Loading_" stripped,
                                // e.g. "Loading_DevicePage" gives "DevicePage". The PageSite tag
                                // carries _page along.
                                loadingPage.ViewModel.NextPage = _notificationPage.Replace("Loading_", "");

                                //return navigation for page pass on path
                                loadingPage.NextPageTags = new Dictionary<string, string>
                                {
                                    { "PageSite", _page }
                                };
                                // Page refreshes are turned back on only when the target is the
                                // device page.
                                if (_notificationPage.Equals("Loading_DevicePage"))
                                {
                                    DontRefreshPages = false;
                                }
                            }
                            // Navigation is started without awaiting. Only exceptions thrown
                            // synchronously reach the catch.
                            Shell.Current.GoToAsync($"{nameof(LoadingPage)}");
                        }
                        catch { }
                    }, null);
                }, null);
            }
        }

        /// <summary>
        /// The server reports how many docks are in use, and the count is copied into
        /// InUseDevicesCount.
        /// </summary>
        private void Server_Simple_Samples_DevicePageEventHandler1(int dockCount)
        {
            InUseDevicesCount = dockCount;
        }

        /// <summary>
        /// Opens the bind page. Every filter is reset to allString and the search word is cleared
        /// first, so the bind page starts unfiltered. The finally block puts the button pair back
        /// on every path, including the rebind-notice return.
        /// </summary>
        [RelayCommand]
        private async Task AddDeviceAsync()
        {
            IsBindBtn1Visible = false;
            IsBindBtn2Visible = true;
            try
            {
                //When unconnected
                if (isAutoRebinding)
                {
                    if (RebindNoticePopPageEvent != null)
                    {
                        await RebindNoticePopPageEvent?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
                //Clear the search option viewer for the bind page
                SelectModel = allString;
                SelectOnline = allString;
                SelectInUse = allString;
                SelectPower = allString;
                SearchWord = "";
                SelectUSB = allString;
                SelectVideo = allString;
                SelectAudio = allString;
                SelectEthernet = allString;
                SelectFirmwareVersion = allString;
                SelectFirmwareStatus = allString;

                // The REST and Realm dock data are reconciled before leaving the page.
                SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();

                try
                {
                    // Page refreshes are suspended before the navigation message is sent.
                    DontRefreshPages = true;
                    MessagingCenter.Send(this, "NavigateToBind");
                }
                catch (Exception ex)
                {
                    // The navigation error alert is marshalled to the main thread because the
                    // message send may fail off it.
                    await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, ex.Message, oKString));
                }
                return;
            }
            catch
            {
            }
            finally
            {
                IsBindBtn1Visible = true;
                IsBindBtn2Visible = false;
            }
        }

        /// <summary>
        /// Deletes devices through OnDeleteDevicesAsync when at least one offline dock is marked
        /// for deletion. Any exception is swallowed and the buttons are restored in finally.
        /// </summary>
        [RelayCommand]
        private async Task DeleteDeviceAsync()
        {
            IsDeleteBtn1Visible = false;
            IsDeleteBtn2Visible = true;
            try
            {
                //When unconnected
                if (isAutoRebinding)
                {
                    if (RebindNoticePopPageEvent != null)
                    {
                        await RebindNoticePopPageEvent?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
                // Only docks marked for deletion with MQTTStatus false count. With none, a warning
                // is shown and nothing is deleted.
                if (SmartDockSDK.Instance.DockNaviSite.Docks.Count(d => (bool)d.BeSelectedToDelete && d.MQTTStatus == false) <= 0)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, oKString);
                    return;
                }

                #region Reset all Dialogs for ViewState
                // The show flags of the ping, configurator, information and test-device popups are
                // cleared before deletion.
                Pages.Defaults.PingPopUp.pingPopUp_show = false;
                Pages.Defaults.ConfiguratorPopUp.configuratorPopUp_show = false;
                Pages.Defaults.InformationPopUp.informationPopUp_show = false;
                Pages.Defaults.TestdevicePopUp.testdevicePopUp_show = false;
                #endregion

                await OnDeleteDevicesAsync(this, EventArgs.Empty);
            }
            catch
            {
            }
            finally
            {
                IsDeleteBtn1Visible = true;
                IsDeleteBtn2Visible = false;
            }
        }

        /// <summary>
        /// Confirms and then removes every dock marked for deletion. The message reads
        /// selectOneDeviceString when DockCount is 0, otherwise deleteDeviceNoticeString formatted
        /// with the count, e.g. 3 fills its placeholder with 3.
        /// </summary>
        [RelayCommand]
        private async Task DeleteDevice2Async()
        {
            IsDeleteBtn1Visible = false;
            IsDeleteBtn2Visible = true;
            var message = this.DockCount == 0 ? selectOneDeviceString : string.Format(deleteDeviceNoticeString, this.DockCount);
            //指定出口螢幕，並確保顯示（前景）
            var _window = App.Current?.Windows[0];
            Page _mainpage = null;
            if (_window != null)
            {
                // The dialog opens only when the window is next activated, not immediately. The
                // button state is restored inside the handler, not when this method returns. The
                // handler removes itself, so it runs once per press.
                EventHandler onActivated = null;
                onActivated = async (s, e) =>
                {
                    _window.Activated -= onActivated;
                    // The window's page is read once, at the first activation, and reused.
                    _mainpage = _mainpage ??= _window.Page;
                    var answer = await _mainpage.DisplayAlert(noticeString, message, oKString, cancelString);
                    if (answer)
                    {
                        IList<Dock> tempDockNaviSite = SmartDockSDK.Instance.DockNaviSite.Docks;
                        // Removing from the end keeps unvisited indices valid. Example: with four
                        // docks and indices 1 and 2 marked, index 2 is removed and then index 1,
                        // leaving the old 0 and 3.
                        for (int i = tempDockNaviSite.Count - 1; i >= 0; i--)
                        {
                            if (tempDockNaviSite[i].BeSelectedToDelete == true) tempDockNaviSite.RemoveAt(i);
                        }
                        //離開時必需呼叫，非只最後一個device，以免 MQTT 執行時主執行緒會反映有異動
                        SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();
                    }
                    // The button pair is restored here, after the dialog, whichever answer was
                    // given.
                    IsDeleteBtn1Visible = true;
                    IsDeleteBtn2Visible = false;
                };
                _window.Activated += onActivated;
            }
        }

        /// <summary>
        /// Dashboard variant. It always shows the "No devices selected" warning and then restores
        /// the buttons.
        /// </summary>
        [RelayCommand]
        private async Task DeleteDeviceDashboardAsync()
        {
            IsDeleteBtn1Visible = false;
            IsDeleteBtn2Visible = true;

            await Shell.Current.CurrentPage.DisplayAlert(warningString, "No devices selected", oKString);
            IsDeleteBtn1Visible = true;
            IsDeleteBtn2Visible = false;
        }

        /// <summary>
        /// Writes the dock list to a user-chosen CSV file. The whole export runs on the main
        /// thread. Cancelling the folder picker or the file-name prompt returns without writing
        /// anything.
        /// </summary>
        [RelayCommand]
        private async Task ExportCSVAsync()
        {
            IsExportBtn1Visible = false;
            IsExportBtn2Visible = true;
            try
            {
                //When unconnected
                if (isAutoRebinding)
                {
                    if (RebindNoticePopPageEvent != null)
                    {
                        await RebindNoticePopPageEvent(this, EventArgs.Empty);
                    }
                    return;
                }
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        Debug.WriteLine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

                        string? folderResult = await CrossPlatformFilePicker.PickFolderAsync();
                        string folderResultPath = folderResult ?? "";
                        if (string.IsNullOrEmpty(folderResultPath)) return;

                        string? fileName = await Shell.Current.CurrentPage.DisplayPromptAsync(fileNameString, null, saveString, cancelString);
                        if (string.IsNullOrEmpty(fileName)) return;

                        // ".csv" is always appended, so a name typed as "list.csv" becomes
                        // "list.csv.csv".
                        string outputPath = Path.Combine(folderResultPath, fileName + ".csv");
                        var _datas = new List<ExportDeviceListToCSV>();
                        foreach (var _dock in SmartDockSDK.Instance.DockNaviSite.Docks)
                        {
                            var _tData = new ExportDeviceListToCSV();
                            _tData.DeviceName = _dock.Name;
                            _tData.Model = DeviceModelHelper.Get_DeviceModelRealName(_dock.Model);
                            _tData.FirmwareVersion = string.IsNullOrEmpty(_dock.FirmwareMainVer) ? "" : _dock.FirmwareMainVer;

                            // Each dock's upgrade status is worked out again and stored back on
                            // the dock before it is exported. Example: package 120 and dock 110
                            // gives upgradable, dock 0 gives upgradable, dock 120 gives up to
                            // date, and package 0 gives no firmware package whatever the dock
                            // reports.
                            int _PackageVersion_Int = FirmwareurlsService.Get_LatestVersionOfFirmware_Int(DeviceModelHelper.Get_DeviceModelRealName(_dock.Model));
                            int _DockPkg_Int = FirmwareurlsService.Get_VersionValue(_dock.FirmwareMainVer);

                            if (_PackageVersion_Int <= 0) //package 沒有
                            {
                                await _dock.UpdateData_CustomUpgradeStatusAsync(noFirmwarePackageString);
                            }
                            else if (_DockPkg_Int <= 0) //device 沒有version
                            {
                                await _dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                            }
                            else if (_DockPkg_Int >= _PackageVersion_Int) //同版
                            {
                                // up-to-date
                                await _dock.UpdateData_CustomUpgradeStatusAsync(upToDateString);
                            }
                            else if (_PackageVersion_Int > _DockPkg_Int) //package 版本較新
                            {
                                // upgrade-available
                                await _dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                            }
                            _tData.FirmwareStatus = string.IsNullOrEmpty(_dock.CustomUpgradeStatus) ? "" : _dock.CustomUpgradeStatus;
                            _tData.SerialNo = _dock.SerialNo;
                            _tData.IOTMAC = "";
                            _tData.EthernetMAC = "";
                            // Each MAC entry is checked by name. If several share the name "IoT"
                            // or "Ethernet", the last one wins; a missing one stays "".
                            if (_dock.MACAddresses != null && _dock.MACAddresses.Count > 0)
                            {
                                foreach (var _mac in _dock.MACAddresses)
                                {
                                    if (_mac.Name == "IoT")
                                    {
                                        _tData.IOTMAC = _mac.MACAddress;
                                    }
                                    if (_mac.Name == "Ethernet")
                                    {
                                        _tData.EthernetMAC = _mac.MACAddress;
                                    }
                                }
                            }
                            _tData.USBDisabled = DockPortImageConverter.ConverToCSVFile(_dock, PortType.Usb);
                            _tData.DisplayDisabled = DockPortImageConverter.ConverToCSVFile(_dock, PortType.Display);
                            _tData.AudioDisabled = DockPortImageConverter.ConverToCSVFile(_dock, PortType.Audio);
                            _tData.EthernetDisabled = DockPortImageConverter.ConverToCSVFile(_dock, PortType.Ethernet);

                            _tData.UUID = _dock.UUID;
                            // ProvisionTime is taken as ticks. In this custom format '/' and ':'
                            // become the current culture's date and time separators.
                            _tData.BoundDate = new DateTime(_dock.ProvisionTime).ToString("yyyy/MM/dd HH:mm:ss");
                            _datas.Add(_tData);
                        }

                        string wStr = ExportDeviceListToCSV.WriteToCSVFilePrepare(_datas);
                        // WriteAllText replaces any existing file at that path. Any failure in the
                        // export is shown with its message.
                        System.IO.File.WriteAllText(outputPath, wStr);
                        await Shell.Current.CurrentPage.DisplayAlert($"{saveString} {successfulString}", $"{exportSuccessMessageString}{outputPath}", oKString);
                    }
                    catch (Exception ex)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(failedString, ex.Message, oKString);
                    }
                });
            }
            catch
            {
            }
            finally
            {
                IsExportBtn1Visible = true;
                IsExportBtn2Visible = false;
            }
        }


        /// <summary>
        /// Opens the batch control page and waits for it to close. The result list is not used
        /// here. The buttons are restored on both the rebind-notice path and the normal path.
        /// </summary>
        [RelayCommand]
        private async Task BatchControlAsync()
        {
            IsBatchBtn1Visible = false;
            IsBatchBtn2Visible = true;
            //When unconnected
            if (isAutoRebinding)
            {
                if (RebindNoticePopPageEvent != null)
                {
                    await RebindNoticePopPageEvent?.Invoke(this, EventArgs.Empty);
                }
                IsBatchBtn1Visible = true;
                IsBatchBtn2Visible = false;
                return;
            }

            await OnShowPopupBatchAsync();

            IsBatchBtn1Visible = true;
            IsBatchBtn2Visible = false;
        }

        /// <summary>
        /// Zip the log folder into a single .zip file before pushing to Desktop.
        /// Keeps the folder intact as a fallback if zipping fails.
        /// </summary>
        private static string ZipLogFolder(string folderPath)
        {
            // Example: "C:\\Logs\\run" becomes "C:\\Logs\\run.zip". A blank or missing folder is
            // returned unchanged.
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath))
                {
                    return folderPath;
                }
                
                string zipPath = folderPath + ".zip";
                // An earlier zip at the same path is deleted first, since CreateFromDirectory
                // throws when the destination file exists.
                if (System.IO.File.Exists(zipPath))
                {
                    System.IO.File.Delete(zipPath);
                }
                System.IO.Compression.ZipFile.CreateFromDirectory(folderPath, zipPath);
                
                // Remove the loose folder after successful zip
                System.IO.Directory.Delete(folderPath, true);
                return zipPath;
            }
            catch (Exception) { }
            // Any failure returns the folder path. That includes a failed folder delete after the
            // zip was already written, in which case both exist.
            return folderPath;
        }

        /// <summary>
        /// Collects logs from the selected offline docks into a timestamped folder on the Desktop.
        /// Like DeleteDevice2Async, the dialogs and work run inside a one-shot handler on the
        /// window's next activation.
        /// </summary>
        [RelayCommand]
        private async Task ErrorLogAsync()
        {
            IsErrorLogBtn1Visible = false;
            IsErrorLogBtn2Visible = true;
            // For bulk devices process
            var allDevices = SmartDockSDK.Instance.DockNaviSite.Docks.Where(d => d.BeSelectedToLog == true && d.MQTTStatus == false);
            // To determine for filtered docks are valued to process
            var inDevices = SmartDockSDK.Instance.DockNaviSite.Docks.Where(d => (d.BeSelectedToLog == true && d.MQTTStatus == false) && (d.InUse == true));
            var deviceCount = allDevices.Count();
            // With no selected offline dock, a warning is shown, the buttons are restored and no
            // handler is attached.
            if (deviceCount <= 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, oKString);
                IsErrorLogBtn1Visible = true;
                IsErrorLogBtn2Visible = false;
                return;
            }

            //指定出口螢幕，並確保顯示（前景）
            var _window = App.Current?.Windows[0];
            Page _mainpage = null;
            if (_window != null)
            {
                // The handler removes itself, so it runs once per press.
                EventHandler onActivated = null;
                onActivated = async (s, e) =>
                {
                    _window.Activated -= onActivated;
                    _mainpage = _mainpage ??= _window.Page;
                    bool _answer = await _mainpage.DisplayAlert(noticeString, selectedLogInfoAlertString, oKString, cancelString);
                    if (_answer)
                    {
                        Waitingview = true;
                        DeviceProgressText = "";

                        // The second prompt decides whether the higher log level is requested.
                        bool debugPlus = await _mainpage.DisplayAlert(debugPlusCommitString, debugPlusCommitMessageString, oKString, cancelString);

                        // Process all selected devices
                        if (allDevices != null)
                        {
                            #region Enhance Log Level on all selected devices for overwrite any tips remains
                            // With debugPlus every selected dock is kept, otherwise only the
                            // first. Either way only the first of them is passed to
                            // RestartReportToRender, with debugPlus.
                            IEnumerable<Dock> _allDevices = debugPlus ? allDevices : new List<Dock>
                            {
                                allDevices.First()
                            };
                            //拿第一組來操作
                            Dock _taskdock = _allDevices.FirstOrDefault();
                            var _result = await _taskdock.RestartReportToRender(debugPlus);
                            #endregion
                        }

                        // Process all selected devices
                        if (allDevices != null && inDevices != null)
                        {
                            // Prepare temp folders for zip
                            string zipPath = "";
                            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            // The folder is "Logserver//" plus the current time as
                            // yyyyMMdd_HHmmss, combined with the Desktop path. CreateDirectory
                            // does nothing when it already exists.
                            var resultAddress = $"Logserver//{DateTime.Now:yyyyMMdd_HHmmss}";
                            if (System.IO.Directory.Exists(Path.Combine(desktopPath, resultAddress)))
                            {
                                System.IO.Directory.CreateDirectory(Path.Combine(desktopPath, resultAddress));
                            }
                            else
                            {
                                System.IO.Directory.CreateDirectory(Path.Combine(desktopPath, resultAddress));
                            }
                            // Download all docks files and zip them
                            foreach (var dock in allDevices)
                            {
                                // Invoke to create file process with log information
                                if (dock.BeSelectedToLog == true)
                                {
                                    // The progress text names each selected dock, but only docks
                                    // with InUse true raise LogCount and fetch a zip.
                                    DeviceProgressText = waitingLogInfo + dock.Name;
                                    if (dock.InUse == true)
                                    {
                                        ++this.LogCount;
                                        // NO need to output files to filemanager for zip, using new api RestfulMQTTFUs.MQTTFUService.GetLogsServerZip
                                        zipPath = await RestfulMQTTFUs.MQTTFUService.GetLogsServerZipAsync(resultAddress, dock);
                                    }
                                }
                            }
                            // zipPath holds only the path returned for the last in-use dock, or ""
                            // when none was in use.
                            await _mainpage.DisplayAlert(successfulString, exportSuccessMessageString + zipPath, oKString);
                        }
                    }
                    // Reset after both answers, so the waiting view and buttons return to idle
                    // once the dialogs finish.
                    Waitingview = false;
                    IsErrorLogBtn1Visible = true;
                    IsErrorLogBtn2Visible = false;
                };
                _window.Activated += onActivated;
            }

            return;
        }

        /// <summary>
        /// Dashboard variant of the log command. It always warns that no devices are selected and
        /// restores the buttons.
        /// </summary>
        [RelayCommand]
        private async Task ErrorLogDashboardAsync()
        {
            IsErrorLogBtn1Visible = false;
            IsErrorLogBtn2Visible = true;

            await Shell.Current.CurrentPage.DisplayAlert(warningString, "No devices selected", oKString);
            IsErrorLogBtn1Visible = true;
            IsErrorLogBtn2Visible = false;
        }

        /// <summary>
        /// Asks the page to show the batch control popup and waits for its result. The same
        /// offline, marked-for-deletion selection rule as the delete command applies.
        /// </summary>
        private async Task<List<bool>> OnShowPopupBatchAsync()
        {
            // An empty dock list returns an empty result without any message.
            if (SmartDockSDK.Instance?.DockNaviSite?.Docks?.Count == 0) return new List<bool>();

            if (SmartDockSDK.Instance.DockNaviSite.Docks.Count(d => (bool)d.BeSelectedToDelete && (bool)!d.MQTTStatus) <= 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, oKString);
                return new List<bool>();
            }

            // A new TaskCompletionSource for each call. The await below completes only when the
            // page calls BatchControlClosed, and TrySetResult there ignores a second close.
            _popupClosedTcs = new TaskCompletionSource<List<bool>>();

            MessagingCenter.Send(this, "ShowBatchControlPage");

            return await _popupClosedTcs.Task;
        }

        /// <summary>
        /// The page hands the batch control popup's result back here when it closes.
        /// </summary>
        public void BatchControlClosed(object result) => _popupClosedTcs?.TrySetResult(result as List<bool> ?? new List<bool>());

        /// <summary>
        /// The page hands the device detail popup's result back here when it closes.
        /// </summary>
        public void DeviceDetailClosed(object result) => _popupClosedTcs2?.TrySetResult(result as List<bool> ?? new List<bool>());


        /// <summary>
        /// A new Command is built on each read of the property. It starts the detail flow and does
        /// not await it.
        /// </summary>
        public ICommand DeviceDetailCommand => new Command<Dock>((Dock item) =>
        {
            _ = ExecuteDeviceDetailCommandAsync(item);
        });

        /// <summary>
        /// Sets selectedDevice before sending the detail-page message, and does nothing for a null
        /// item or while a rebind runs.
        /// </summary>
        private async Task ExecuteDeviceDetailCommandAsync(Dock item)
        {
            //When unconnected
            if (isAutoRebinding)
            {
                if (RebindNoticePopPageEvent != null)
                {
                    RebindNoticePopPageEvent(this, EventArgs.Empty);
                }
                return;
            }
            if (item == null)
                return;

            selectedDevice = item;
            await OnShowPopupAsync();
        }

        /// <summary>
        /// Shows the device detail page and waits until it is closed.
        /// </summary>
        /// <returns></returns>
        private async Task<List<bool>> OnShowPopupAsync()
        {
            // Same pattern as the batch popup, on its own field: DeviceDetailClosed completes it,
            // and a result that is not a List<bool> becomes an empty list.
            _popupClosedTcs2 = new TaskCompletionSource<List<bool>>();

            MessagingCenter.Send(this, "ShowDeviceDetailPage");

            return await _popupClosedTcs2.Task;
        }
    }
}
