using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using CommunityToolkit.Maui.Views;
using RestfulAPI_SimDatabase;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using RestfulAPI_Server.Web;
using ZallaTia.Controllers;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// Clears the device connect progress and sets the number of devices that are expected to restart.
        /// </summary>
        private void ResetDeviceConnectProgress(IEnumerable<string> scope, int total, bool prefillOnline = false)
        {
            lock (deviceConnectProgress)
            {
                deviceConnectProgress.Clear();
                // With a total of 0, SetDeviceConnectProgress drops every update and
                // GetDeviceConnectRatio returns 0.
                deviceConnectTotal = total;
                // Null scope means every UUID is accepted by SetDeviceConnectProgress. UUIDs are
                // compared without regard to case.
                deviceProgressScope = scope == null ? null : new HashSet<string>(scope, StringComparer.OrdinalIgnoreCase);

                // The !serverappip command only goes to the devices that are currently online,
                // so a bound device that is offline will not connect back, and counting it just
                // leaves the bar stuck under 100%. Treat those as already connected so the bar
                // can reach the end with the devices that are left. The devices that do reconnect
                // still go through the normal MqttStatus=true path and count as before.
                if (!prefillOnline)
                {
                    return;
                }
                
                // If the dock list throws, the entries already set stay, and the rest are counted
                // only when their status arrives.
                try
                {
                    foreach (SmartDockShared.Models.Dock dock in SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        if (!string.IsNullOrWhiteSpace(dock.UUID) && dock.MQTTStatus.HasValue && !dock.MQTTStatus.Value)
                        {
                            // The prefill does not check deviceProgressScope, so the dictionary
                            // can hold more 100 entries than the batch total.
                            deviceConnectProgress[dock.UUID] = 100;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sets a single device's connect progress. Only raises it.
        /// </summary>
        private void SetDeviceConnectProgress(string uuid, int percent)
        {
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return;
            }

            lock (deviceConnectProgress)
            {
                // 0 means ResetDeviceConnectProgress wiped the batch between the status report
                // and here. Drop it so a to-be-removed device cannot open a new progress entry
                // behind the restart's back.
                if (deviceConnectTotal <= 0)
                {
                    return;
                }

                // Only move devices in the current batch. Otherwise a device that is not part of
                // this restart adds itself to the dictionary, GetDeviceConnectedCount counts it,
                // and the bar reaches the end while the real devices are still offline.
                if (deviceProgressScope != null && !deviceProgressScope.Contains(uuid))
                {
                    return;
                }

                int current;
                // Progress only rises. A late or repeated lower report, such as 50 after 100, is
                // ignored.
                if (deviceConnectProgress.TryGetValue(uuid, out current) && current >= percent)
                {
                    return;
                }

                deviceConnectProgress[uuid] = percent;
            }
        }

        /// <summary>
        /// Syncs the device connect progress from the Docks' MQTTStatus.
        /// Only READS Dock.MQTTStatus (NeedReinit / MQTT status read-only display,
        /// no SDK method call, so the Dock dirty-write problem does not apply).
        /// MQTTStatus == false means offline = at/past 100%.
        /// MQTTStatus == true (online) stays in-flight, the one-way rule keeps it.
        /// </summary>
        private void SyncDeviceConnectFromDockStatus()
        {
            try
            {
                // No restart batch is active, so there is nothing to sync.
                if (deviceConnectTotal <= 0)
                {
                    return;
                }

                if (SmartDockShared.SmartDockSDK.Instance?.DockNaviSite?.Docks == null)
                {
                    return;
                }

                // The snapshot lets the loop run without holding the dictionary lock.
                // SetDeviceConnectProgress takes the lock for each device.
                List<SmartDockShared.Models.Dock> dockList = SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.ToList();
                for (int i = 0; i < dockList.Count; i++)
                {
                    SmartDockShared.Models.Dock dock = dockList[i];
                    if (dock == null || string.IsNullOrWhiteSpace(dock.UUID) || !dock.MQTTStatus.HasValue)
                    {
                        continue;
                    }

                    // Only false is acted on here. A true status leaves the entry as it is.
                    if (dock.MQTTStatus.Value == false)
                    {
                        SetDeviceConnectProgress(dock.UUID, 100);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The overall device connect progress (0 to 1) shown on the top strip the same way as the APP bar.
        /// </summary>
        private double GetDeviceConnectRatio()
        {
            lock (deviceConnectProgress)
            {
                if (deviceConnectTotal <= 0)
                {
                    return 0;
                }

                double sum = 0;
                foreach (KeyValuePair<string, int> item in deviceConnectProgress)
                {
                    sum += item.Value;
                }

                // For example, a total of 4 with entries {A:100, B:50} gives 150 / 400 = 0.375.
                double ratio = sum / (deviceConnectTotal * 100.0);
                // The ratio is capped at 1, because prefilled entries can push the sum past total
                // × 100.
                return ratio > 1 ? 1 : ratio;
            }
        }

        /// <summary>
        /// The number of devices that have reached 100% (connected to MQTT) = the checkmark display on DevicesPage.
        /// </summary>
        private int GetDeviceConnectedCount()
        {
            lock (deviceConnectProgress)
            {
                int connected = 0;
                foreach (KeyValuePair<string, int> item in deviceConnectProgress)
                {
                    if (item.Value >= 100)
                    {
                        connected++;
                    }
                }
                return connected;
            }
        }

        /// <summary>
        /// Whether all devices have reached 100% (connected to MQTT again).
        /// </summary>
        private bool AllDeviceConnected()
        {
            lock (deviceConnectProgress)
            {
                return deviceConnectTotal > 0 && GetDeviceConnectedCountNoLock() >= deviceConnectTotal;
            }
        }

        /// <summary>
        /// This must only be called while the lock on deviceConnectProgress is held.
        /// </summary>
        private int GetDeviceConnectedCountNoLock()
        {
            int connected = 0;
            foreach (KeyValuePair<string, int> item in deviceConnectProgress)
            {
                if (item.Value >= 100)
                {
                    connected++;
                }
            }
            return connected;
        }
        
        #region Host server IP auto change

        /// <summary>
        /// The event handler When the server IP has changed.
        /// </summary>
        private void NetworkMonitor_ServerIPChangedEvent(System.Net.IPAddress newIPAddress)
        {
            this.pendingNewServerIP = newIPAddress;
            
            // The timer is created and subscribed once. Later events only re-enable it, so the
            // handler is never attached twice.
            if (this.AutoServerIPChangeWatchdog == null)
            {
                // Check again every 5 seconds until the change can be applied.
                this.AutoServerIPChangeWatchdog = new System.Timers.Timer(5000);
                this.AutoServerIPChangeWatchdog.Elapsed += AutoServerIPChangeWatchdog_Elapsed;
                this.AutoServerIPChangeWatchdog.AutoReset = true;
            }
            
            // Re-enabling with a new address restarts the five-second wait.
            this.AutoServerIPChangeWatchdog.Enabled = true;
        }

        /// <summary>
        /// The elapsed event of AutoServerIPChangeWatchdog, run after 5 second.
        /// </summary>
        private async void AutoServerIPChangeWatchdog_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // System.Timers.Timer raises Elapsed on the thread pool, and ticks can overlap or
                // arrive while the popup is open. This flag keeps a second change from starting.
                // It is cleared only in the finally block of RunAutoServerIPChangeAsync.
                if (this.isAutoServerIPChanging)
                    return;
                
                if (this.pendingNewServerIP == null)
                {
                    this.AutoServerIPChangeWatchdog.Enabled = false;
                    return;
                }
                
                // The interface status says the change is no longer needed, cancel the auto change.
                NetworkMonitor.GetInterfaceStatus(out _, out _, out _, out bool cancelAutoChange, out _);
                if (cancelAutoChange)
                {
                    this.pendingNewServerIP = null;
                    this.AutoServerIPChangeWatchdog.Enabled = false;
                    return;
                }
                
                // Other running operations delayed
                if (IsOtherTaskRunning())
                    return;
                
                // target NIC of the current IPv4 address
                System.Net.IPAddress currentIP = NetworkMonitor.GetTargetNICIPv4();
                if (currentIP == null)
                    return;
                
                // The address applied is the card's current one, not the one from the event.
                // Several changes during the wait collapse into the latest address.
                this.pendingNewServerIP = currentIP;
                // The flag is set and the timer stopped before switching to the main thread. A
                // tick that arrives while the popup or the restart is running then returns at the
                // check above.
                this.isAutoServerIPChanging = true;
                this.AutoServerIPChangeWatchdog.Enabled = false;
                
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await RunAutoServerIPChangeAsync();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Whether other tasks (Rebind / Network recovery / Upgrade) are running.
        /// </summary>
        private bool IsOtherTaskRunning()
        {
            // its own IP rebinding is running, don't do it (double protection)
            if (this.isAutoRebinding == true)
                return true;
            
            // One more MQTT diagnostics are running now
            if (this.isNetDiagRunning) return true;

            // The network recovery is running now
            if (this.isNetworkRecovering) return true;

            // Each outside source is checked in its own try. A failure reading one counts as not
            // busy and does not skip the checks after it.
            try
            {
                if (PortControlLockManager.IsBusy) return true;
            }
            catch { }
            
            // Upgrade running now (legacy checks: FW_Upgeade_UI DL_Status != 0 / OSD IN_PROGRESS)
            try
            {
                if (App.FWUpgradeViewModel1?.Task_FW_UpdatesShowOnUI != null)
                {
                    foreach (Task_of_FWUG _item in App.FWUpgradeViewModel1.Task_FW_UpdatesShowOnUI)
                    {
                        // History entries are finished upgrades and never block the change.
                        if (_item.isHistoryData || _item.FW_Upgeade_UI_List == null)
                        {
                            continue;
                        }

                        // Any entry with a nonzero DL_Status1 counts as an upgrade in progress.
                        if (_item.FW_Upgeade_UI_List.Any(_x => (int)_x.DL_Status1 != 0))
                            return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (App.OSDViewModel1?.TaskList != null)
                {
                    foreach (SmartDockDeploymentApp.Models.OSDTaskModel _task in App.OSDViewModel1.TaskList)
                    {
                        if (_task.TaskStatus == SmartDockDeploymentApp.Models.TaskStatusEnum.Progress)
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// After POPUP OK runs restart + auto ARP rebinding.
        /// </summary>
        private async Task RunAutoServerIPChangeAsync()
        {
            IPAddress newServerIPAddress;

            try
            {
                // pendingNewServerIP may be null 
                newServerIPAddress = this.pendingNewServerIP;
                if (newServerIPAddress == null)
                    return;

                // DevicesPage must be the current page (AutoDockRestart_Click pattern)
                if (Shell.Current?.CurrentPage is not SmartDockDeploymentApp.Pages.Device.DevicesPage)
                {
                    // The popup and the progress are shown on DevicesPage, so the app goes there
                    // first. The pause gives the navigation time before Shell.Current.CurrentPage
                    // is used.
                    await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
                    await Task.Delay(500);
                }

                var oldServerIP = RestfulAPI_ServerIP.ServerIP.ToString();
                var newServerIP = newServerIPAddress.ToString();
                var interfaceID = NetworkMonitor.TargetNICId ?? "";
                var netInterfaceAndIP = NetworkMonitor.GetTargetNICName() + " (" + newServerIP + ")";
                
                DiagnosticLog.Write("-", "Host IP Changed", $"{oldServerIP} to {newServerIP}", $"The IP of the selected network card changed while the APP was running. Interface={NetworkMonitor.GetTargetNICName()}. Every bound device still holds the old address, so they cannot connect back until they are rebound.");

                // The same evidence source the network recovery uses, an address that came back on a card
                // does not prove the boards are there.
                NetworkRecoveryLog.WriteSessionStart($"Host IP changed. NIC={NetworkMonitor.GetTargetNICName()} {oldServerIP} to {newServerIP}");
                NetworkEvidence evidence = await NetworkRecoveryService.EvaluateInterfaceAsync(interfaceID, newServerIPAddress, GetKnownDocks(), CancellationToken.None);
                // Without evidence no popup is shown. The services move quietly and the devices
                // are left on their old address.
                if (!evidence.HasEvidence)
                {
                    // The new network has no boards on it. The server still moves to the new address,
                    // but no rebinding is done, so the boards keep pointing at the old address and come
                    // back when the host is back on their network.
                    await RunQuietServerIPChangeAsync(newServerIPAddress, oldServerIP, newServerIP, interfaceID, netInterfaceAndIP, evidence);
                    return;
                }

                NetworkRecoveryLog.Write("Found", $"The new network has the devices. {evidence.Detail} Asking the user before switching.");
                
                // Confirm with POPUP before changing
                object result = await Shell.Current.CurrentPage.ShowPopupAsync(
                    new ServerIPAutoChangePopPage(oldServerIP, newServerIP));

                // Anything but true, including null when the popup is dismissed, counts as Later.
                // Nothing is switched, and the next ServerIPChangedEvent is needed to ask again.
                if (result is not bool ok || !ok)
                {
                    this.pendingNewServerIP = null;
                    NetworkRecoveryLog.WriteSessionEnd("PostponedByUser", "The user chose Later, nothing was switched.");
                    DiagnosticLog.Write("-", "Host IP Changed", "Postponed by user", "The user chose Later, so the server address was not switched and no rebinding was done. The devices stay offline until the user switches the address from the computer icon.");
                    return;
                }
                
                StartTopProgress(TopProgressPhase.Restart, topProgressRestartWord);

                // The boards lose connection while the services restart, this is the local wait.
                Img_InterfaceStatus = "lasttimeapp.png";
                ServerIconPulseEvent?.Invoke(this, true);

                // Stop the running services and restart them on the new IP
                // (APP NOT restarted).
                ServerIPSwitchResult switchResult = await ServerIPSwitcher.SwitchAsync(newServerIPAddress, interfaceID, netInterfaceAndIP);

                // The pending address is cleared whatever the switch result. A failed switch is
                // not retried by the watchdog.
                this.pendingNewServerIP = null;

                if (switchResult.Success == false)
                {
                    NetworkRecoveryLog.WriteSessionEnd("SwitchFailed", $"Failed at {switchResult.FailStage}. {switchResult.Detail}");
                    DiagnosticLog.Write("-", "Server Restart", "Failed at " + switchResult.FailStage.ToString(), $"The APP could not move its services to {newServerIP}. Detail={switchResult.Detail}. The APP is now listening on an address that no longer exists, so no device can connect until this is fixed or the APP is restarted.");
                    FinishTopProgress(false);
                    Img_InterfaceStatus = "lasttimeappred.png";
                    await Shell.Current.CurrentPage.DisplayAlert("", serverIPAutoChangeFailString + switchResult.Detail, oKString);
                    return;
                }

                DiagnosticLog.Write("-", "Server Restart", "OK", $"REST, MQTT Server and MQTT Client were all restarted on {newServerIP} without restarting the APP. The listening ports below should now be bound to this address.");

                // Refresh the server IP display and the 802.1X state
                ServerIP = switchResult.ServerIP;
                // The server IP display gets " (802.1X)" appended only when the target card
                // reports 802.1X. Without a target card, the flag is cleared.
                if (NetworkMonitor.TargetNICId != null)
                {
                    var d1xInfo = Dot1xLib.Detector.GetInterfaceDetails2(NetworkMonitor.TargetNICId);
                    SimulationDatabase.Is802p1X = d1xInfo.Is802p1X;
                    if (d1xInfo.Is802p1X)  //  802.1X, server IP + " (802.1X)" Display
                    {
                        ServerIP = $"{RestfulAPI_ServerIP.ServerIP.ToString()} (802.1X)";
                    }
                }
                else
                    SimulationDatabase.Is802p1X = false;
                
                NetworkRecoveryLog.WriteSessionEnd("Switched", $"Services restarted on {newServerIP}. Rebind starts now.");

                // The boards can be asked now.
                await UpdateDockIPFromArpHitsAsync(evidence.DockHits);
                StartAutoRebind(userConfirmed: true, isIPChanged: true, oldServerIPString: oldServerIP);

                // If the rebind is still running, the strip is left open for it.
                if (!this.isAutoRebinding)
                    FinishTopProgress(true);
            }
            catch (Exception ex)
            {
                NetworkRecoveryLog.WriteSessionEnd("Error", ex.Message);
                FinishTopProgress(false);
            }
            finally
            {
                this.isAutoServerIPChanging = false;
            }
        }

        /// <summary>
        /// The host moved to a network with none of the bound boards on it.
        /// 
        /// The services still move to the new address, otherwise the services would be listening on an
        /// address that no longer exists and nothing could talk to them. What is NOT done is the push
        /// address edit and the rebind loop. The boards keep pointing at the old address, and they
        /// re-establish the connection by themselves once the host is back on their network.
        /// </summary>
        private async Task RunQuietServerIPChangeAsync(IPAddress newServerIPAddress, string oldServerIP, string newServerIP, string interfaceID, string netInterfaceAndIP, NetworkEvidence evidence)
        {
            DiagnosticLog.Write("-", "Host IP Changed", "Another network", $"The host moved from {oldServerIP} to {newServerIP}, but none of the bound devices are on this network ({evidence.Detail}). The services were moved to the new address so they stay usable, but no rebinding was done on purpose: the devices keep pointing at the old address, so they reconnect by themselves once the host is back on their network.");

            // The same switch as the accepted path, so the REST and MQTT connections are actually brought up
            // on the new address. Without this step the host would go on listening on the old one.
            StartTopProgress(TopProgressPhase.Restart, topProgressRestartWord);
            Img_InterfaceStatus = "lasttimeapp.png";
            ServerIconPulseEvent?.Invoke(this, true);
            ServerIPSwitchResult switchResult = await ServerIPSwitcher.SwitchAsync(newServerIPAddress, interfaceID, netInterfaceAndIP);
            // The pending address is cleared even when the switch fails, so the watchdog does not
            // retry it.
            this.pendingNewServerIP = null;

            if (switchResult.Success == false)
            {
                NetworkRecoveryLog.WriteSessionEnd("SwitchFailed", $"Failed at {switchResult.FailStage}. {switchResult.Detail}");
                DiagnosticLog.Write("-", "Server Restart", "Failed at " + switchResult.FailStage.ToString(), $"The APP could not move its services to {newServerIP}. Detail={switchResult.Detail}. The APP is now listening on an address that no longer exists.");
                FinishTopProgress(false);
                Img_InterfaceStatus = "lasttimeappred.png";
                return;
            }

            NetworkRecoveryLog.WriteSessionEnd("AnotherNetwork", $"Services restarted on {newServerIP}. Rebind skipped on purpose, the devices keep the old ServerUrl.");
            DiagnosticLog.Write("-", "Server Restart", "OK", $"REST, MQTT Server and MQTT Client were all restarted on {newServerIP} without restarting the APP.");
            
            ServerIP = switchResult.ServerIP;
            if (NetworkMonitor.TargetNICId != null)
            {
                Dot1xLib.Dot1xInfo _d1xInfo = Dot1xLib.Detector.GetInterfaceDetails2(NetworkMonitor.TargetNICId);
                SimulationDatabase.Is802p1X = _d1xInfo.Is802p1X;
                if (_d1xInfo.Is802p1X)
                {
                    ServerIP = $"{RestfulAPI_ServerIP.ServerIP.ToString()} (802.1X)";
                }
            }
            else
                SimulationDatabase.Is802p1X = false;
            
            // The strip is closed before the notice, so the toast does not wait on the progress
            // display.
            FinishTopProgress(true);
            await ShowLeftNetworkNoticeAsync();
        }

        /// <summary>
        /// Tells the user the devices were left on the old network instead of being switched.
        /// </summary>
        private async Task ShowLeftNetworkNoticeAsync()
        {
            try
            {
                string notice = App.LocManager["ServerIPAutoChangePage_AnotherNetwork"];
                // Errors from showing the toast are swallowed, so a failed notice cannot fail the
                // address change that already succeeded.
                var toast = CommunityToolkit.Maui.Alerts.Toast.Make(notice, CommunityToolkit.Maui.Core.ToastDuration.Long, 14);
                await toast.Show();
            }
            catch (Exception)
            {
            }
        }

        #endregion
        
        #region Network status (IP widget)

        /// <summary>
        /// Sets the text below the IP button.
        /// Nothing is shown while the top progress strip is visible.
        /// Progress notices are grey, alerts (no network) are red.
        /// </summary>
        private void SetNetStatus(string text, bool alert)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // While the top strip is visible, the text is hidden rather than queued. A later
                // call has to set it again.
                if (TopProgressVisible)
                {
                    NetStatusVisible = false;
                    return;
                }

                NetStatusText = text;
                NetStatusColor = alert ? Colors.Red : Get_Resources_Color("Greyscale500");
                NetStatusVisible = true;
            });
        }

        /// <summary>
        /// Hide the status text.
        /// </summary>
        private void HideNetStatus()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                NetStatusVisible = false;
            });
        }

        /// <summary>
        /// Hide it automatically after a certain period of time for event-style notifications.
        /// </summary>
        private async void HideNetStatusLater()
        {
            try
            {
                // This is fire-and-forget. The caller returns at once, and the text is hidden
                // after netStatusAlertMilliseconds.
                await Task.Delay(netStatusAlertMilliseconds);
                HideNetStatus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts the NetworkRecoveryService stage name into appropriate status text for advancement.
        /// </summary>
        private void SetNetStatusFromStage(string stage, string message)
        {
            switch (stage)
            {
                case netStatusDetectWord:
                    // The stage message says which list is being read ("APP" or "Host"),
                    // the user never gets "APPs" / "Hosts" as two different lines.
                    SetNetStatus(netStatusDetectWord + " " + message + "s", false);
                    break;
                // Any stage not listed here leaves the current status text as it is.
                case "Candidate":
                case "Wait":
                case "Check":
                case "Search":
                case "Reject":
                case "Hit":
                    SetNetStatus(netStatusSearchWord, false);
                    break;
            }
        }

        /// <summary>
        /// NetworkMonitor The event handler when the health check checking flag changes.
        /// </summary>
        private void NetworkMonitor_NetworkLostCheckingEvent(bool checking)
        {
            // Don't let health check override if auto-recovery has started
            if (this.isNetworkRecovering)
                return;

            // This handler is ignored while recovery runs, so "Checking" cannot overwrite the
            // search text.
            if (checking)
            {
                SetNetStatus(netStatusCheckingWord, false);
            }
            else
            {
                HideNetStatus();
            }
        }

        /// <summary>
        /// The event handler when the network is lost, it starts the automatic recovery.
        /// </summary>
        private void NetworkMonitor_NetworkLostEvent()
        {
            // The automatic recovery is already running.
            if (this.isNetworkRecovering)
                return;

            this.networkRecoveryPending = true;
            // Each loss event restarts the five-second countdown.
            this.networkRecoveryWaitCountdown = 5;
            
            if (this.NetworkRecoveryWatchdog == null)
            {
                // Check the conditions every second.
                this.NetworkRecoveryWatchdog = new System.Timers.Timer(1000);
                this.NetworkRecoveryWatchdog.Elapsed += NetworkRecoveryWatchdog_Elapsed;
                this.NetworkRecoveryWatchdog.AutoReset = true;
            }
            
            this.NetworkRecoveryWatchdog.Enabled = true;
        }
        
        /// <summary>
        /// The elapsed event of NetworkRecoveryWatchdog
        /// </summary>
        private async void NetworkRecoveryWatchdog_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Elapsed runs on the thread pool, so a tick can arrive after isNetworkRecovering
                // is set. This check and the one in NetworkMonitor_NetworkLostEvent keep a second
                // recovery from starting.
                if (this.isNetworkRecovering)
                    return;

                if (!this.networkRecoveryPending)
                {
                    this.NetworkRecoveryWatchdog.Enabled = false;
                    return;
                }

                // Show a countdown on the status text once per second before the search starts.
                this.networkRecoveryWaitCountdown--;
                if (this.networkRecoveryWaitCountdown > 0)
                {
                    SetNetStatus("Waiting " + this.networkRecoveryWaitCountdown.ToString() + "s", false);
                    return;
                }
                // The countdown is reset before the checks below. If another task is running, the
                // next attempt shows the full countdown again, so retries come every five seconds.
                this.networkRecoveryWaitCountdown = 5;

                // The check is made after the countdown, so a short drop that fixes itself never
                // starts a search.
                if (NetworkMonitor.GetTargetNICIPv4() != null)
                {
                    // The original network card has an address again, nothing to recover.
                    this.networkRecoveryPending = false;
                    this.NetworkRecoveryWatchdog.Enabled = false;
                    HideNetStatus();
                    NetworkRecoveryLog.Write("Skip", "The original network card is usable again before the procedure started, nothing to do.");
                    return;
                }

                if (IsOtherTaskRunning())
                    return;

                // The flag is set before dispatching, so the next tick and IsOtherTaskRunning
                // already treat recovery as running. It is cleared in the finally block of
                // RunNetworkRecoveryAsync, or in the catch below if the dispatch itself throws.
                this.isNetworkRecovering = true;
                this.NetworkRecoveryWatchdog.Enabled = false;
                // Dropping a pending IP change makes the IP change watchdog disable itself on its
                // next tick, so it does not switch the server in the middle of the recovery.
                this.pendingNewServerIP = null;

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await RunNetworkRecoveryAsync();
                });
            }
            catch (Exception)
            {
                this.isNetworkRecovering = false;
            }
        }

        /// <summary>
        /// Run the NetworkRecoveryService and automatic recovery.
        /// </summary>
        private async Task RunNetworkRecoveryAsync()
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            this.networkRecoveryCancellation = cancellation;

            try
            {
                this.networkRecoveryPending = false;

                // The progress is shown on DevicesPage, go there first.
                if (Shell.Current?.CurrentPage is not SmartDockDeploymentApp.Pages.Device.DevicesPage)
                {
                    await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
                    await Task.Delay(500);
                }

                string oldServerIP = RestfulAPI_ServerIP.ServerIP?.ToString() ?? "";
                IPAddress oldServerIPAddress = RestfulAPI_ServerIP.ServerIP;

                NetworkRecoveryLog.WriteSessionStart($"Network lost. NIC={NetworkMonitor.GetTargetNICName()} ServerIP={oldServerIP}");
                DiagnosticLog.Write("-", "Network Lost", oldServerIP, "The selected network card can no longer provide a usable IPv4 address. The APP started looking for the network card that reaches the bound devices. The NetworkRecovery log file has the details.");

                List<KnownDock> knownDockList = GetKnownDocks();

                int ethernetMacCount = knownDockList.Count(item => ArpHelper.NormalizeMac(item.EthernetMAC).Length > 0);
                NetworkRecoveryLog.Write("Start", $"{knownDockList.Count} device(s) in the database, {ethernetMacCount} of them have an Ethernet MAC on record.");

                // These arbiter flags are reset for each recovery session. A result left over from
                // an earlier session would otherwise block or allow the wrong side.
                this.networkRecoveryManualApplying = false;
                this.networkRecoveryAutoApplied = false;

                // Show the search on the status line and pulse the server icon.
                SetNetStatus(netStatusSearchWord, false);
                Img_InterfaceStatus = "lasttimeappred.png";
                ServerIconPulseEvent?.Invoke(this, true);

                NetworkRecoveryResult result = await NetworkRecoveryService.RunAsync(
                    knownDockList,
                    oldServerIPAddress,
                    NetworkRecoveryTimeoutSeconds,
                    SetNetStatusFromStage,
                    cancellation.Token);

                // A manual selection from the POPUP list that started first takes precedence,
                // so the recovery is not applied twice.
                bool shouldApply;
                // A result counts as found only when it is Recovered or FallbackBestScore and the
                // candidate has an address.
                bool recoveryFound = (result.ResultType == NetworkRecoveryResultType.Recovered || result.ResultType == NetworkRecoveryResultType.FallbackBestScore) && result.Candidate?.IPAddress != null;
                // Automatic and manual selection are settled under networkRecoveryArbiter, so
                // exactly one of them applies. TryStartManualNetworkSelection takes this lock and
                // sets networkRecoveryManualApplying unless networkRecoveryAutoApplied is already
                // set. Here the order is reversed. networkRecoveryAutoApplied is set only when
                // something was found, so a manual pick after "Not found" still goes through.
                lock (this.networkRecoveryArbiter)
                {
                    shouldApply = !this.networkRecoveryManualApplying;
                    if (shouldApply && recoveryFound)
                    {
                        this.networkRecoveryAutoApplied = true;
                    }
                }

                if (!shouldApply)
                {
                    NetworkRecoveryLog.WriteSessionEnd("Manual", "The user already applied a manual selection, the automatic result is ignored.");
                    ServerIconPulseEvent?.Invoke(this, false);
                    HideNetStatus();
                    return;
                }

                // If automatic recovery fails, the user can still choose from the list - show "Not found" for a while.
                if (!recoveryFound)
                {
                    NetworkRecoveryLog.WriteSessionEnd(result.ResultType.ToString(), result.Detail);
                    DiagnosticLog.Write("-", "Network Recovery", result.ResultType.ToString(), $"{result.Detail} The devices stay offline until the user picks an interface from the computer icon.");
                    ServerIconPulseEvent?.Invoke(this, false);
                    Img_InterfaceStatus = "lasttimeappred.png";
                    // A cancelled search, such as one stopped by a manual pick, hides the text
                    // instead of showing "Not found".
                    if (result.ResultType == NetworkRecoveryResultType.Cancelled)
                    {
                        HideNetStatus();
                        return;
                    }
                    SetNetStatus(netStatusNotFoundWord, true);
                    HideNetStatusLater();
                    return;
                }

                // The network was found - close the manual list, the restart strip takes over from here.
                this.CloseServerIPChangePopPage();
                HideNetStatus();

                NetworkCandidate candidate = result.Candidate;
                if (candidate?.IPAddress == null)
                    return;

                string newServerIP = candidate.IPAddress.ToString();
                string netInterfaceAndIP = candidate.NICName + " (" + newServerIP + ")";
                bool isFallback = result.ResultType == NetworkRecoveryResultType.FallbackBestScore;

                DiagnosticLog.Write("-", "Network Recovery", $"{oldServerIP} to {newServerIP}", $"{(isFallback ? "No evidence was confirmed in time, the highest scored interface" : "The network")} was {(isFallback ? "taken" : "found")} on {candidate.NICName}. {result.Detail} Rebinding is {(result.IPChanged ? "needed because the address changed" : "not needed because the address did not change")}.");

                // Restart the services on the new network.
                StartTopProgress(TopProgressPhase.Restart, topProgressRestartWord);
                Img_InterfaceStatus = "lasttimeapp.png";
                ServerIconPulseEvent?.Invoke(this, true);

                this.isNetworkSwitching = true;
                ServerIPSwitchResult switchResult;
                try
                {
                    switchResult = await ServerIPSwitcher.SwitchAsync(candidate.IPAddress, candidate.NICId, netInterfaceAndIP);
                }
                finally
                {
                    // This is in a finally block so isNetworkSwitching is cleared even when
                    // SwitchAsync throws.
                    this.isNetworkSwitching = false;
                }

                if (switchResult.Success == false)
                {
                    NetworkRecoveryLog.WriteSessionEnd("SwitchFailed", $"Failed at {switchResult.FailStage}. {switchResult.Detail}");
                    DiagnosticLog.Write("-", "Server Restart", "Failed at " + switchResult.FailStage.ToString(), $"The APP could not move its services to {newServerIP}. Detail={switchResult.Detail}. The APP is now listening on an address that no longer exists, so no device can connect until this is fixed or the APP is restarted.");
                    FinishTopProgress(false);
                    Img_InterfaceStatus = "lasttimeappred.png";
                    await Shell.Current.CurrentPage.DisplayAlert("", serverIPAutoChangeFailString + switchResult.Detail, oKString);
                    return;
                }

                NetworkRecoveryLog.WriteSessionEnd(isFallback ? "FallbackApplied" : "Recovered", $"Services restarted on {newServerIP} through {candidate.NICName}. " + $"IPChanged={result.IPChanged}. DeviceHits={result.DockHits.Count}.");
                DiagnosticLog.Write("-", "Server Restart", "OK", $"REST, MQTT Server and MQTT Client were all restarted on {newServerIP} without restarting the APP.");

                ServerIP = switchResult.ServerIP;
                if (NetworkMonitor.TargetNICId != null)
                {
                    Dot1xLib.Dot1xInfo d1xInfo = Dot1xLib.Detector.GetInterfaceDetails2(NetworkMonitor.TargetNICId);
                    SimulationDatabase.Is802p1X = d1xInfo.Is802p1X;
                    if (d1xInfo.Is802p1X)
                    {
                        ServerIP = $"{RestfulAPI_ServerIP.ServerIP.ToString()} (802.1X)";
                    }
                }
                else
                    SimulationDatabase.Is802p1X = false;

                if (result.IPChanged == false)
                {
                    // The address bound in every database is still the host's current address,
                    // so there is nothing to rebind.
                    FinishTopProgress(true);
                    return;
                }

                // The dock records are updated from the ARP hits before StartAutoRebind, so the
                // rebind starts from the addresses just seen on the network.
                await UpdateDockIPFromArpHitsAsync(result.DockHits);
                StartAutoRebind(userConfirmed: true, isIPChanged: true, oldServerIPString: oldServerIP);

                // If the rebind is still running, the top strip is left open for it. It is closed
                // here only when no rebind is running.
                if (!this.isAutoRebinding)
                    FinishTopProgress(true);
            }
            catch (Exception ex)
            {
                NetworkRecoveryLog.WriteSessionEnd("Error", ex.Message);
                HideNetStatus();
                FinishTopProgress(false);
            }
            finally
            {
                // The field is cleared before the source is disposed. A manual selection arriving
                // after this reads null and does not call Cancel on a disposed source.
                this.networkRecoveryCancellation = null;
                cancellation.Dispose();
                this.isNetworkRecovering = false;
            }
        }

        /// <summary>
        /// Closes the manual network selection POPUP, if it is open,
        /// because the automatic recovery has found the network.
        /// </summary>
        private void CloseServerIPChangePopPage()
        {
            ServerIPCangePopPage popPage = this.serverIPChangePopPage;
            if (popPage == null)
                return;

            this.networkRecoveryClosedManualList = true;
            NetworkRecoveryLog.Write("Manual", "The network was found while the user was choosing manually, the list is closed and the automatic flow continues.");

            // The popup must be closed on the main thread. Errors while closing are swallowed
            // because the popup may already be gone.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    popPage.Close(null);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Called when the user selects a network manually. Returns false when the automatic
        /// recovery has already applied its result, otherwise the running search is stopped.
        /// </summary>
        private bool TryStartManualNetworkSelection()
        {
            // No recovery is running, so there is nothing to arbitrate and the manual pick goes
            // ahead.
            if (!this.isNetworkRecovering)
                return true;

            // This pairs with the lock in RunNetworkRecoveryAsync. Whichever side takes the lock
            // first wins. If the automatic result got there first, the manual pick must be
            // refused, or the services would be switched twice.
            lock (this.networkRecoveryArbiter)
            {
                if (this.networkRecoveryAutoApplied)
                {
                    NetworkRecoveryLog.Write("Manual", "The automatic flow already finished, the manual selection is ignored.");
                    return false;
                }

                this.networkRecoveryManualApplying = true;
            }

            if (this.isNetworkRecovering)
            {
                NetworkRecoveryLog.Write("Manual", "The user applied a manual selection, the search is stopped.");
                try
                {
                    // Cancelling makes NetworkRecoveryService.RunAsync return early, and the
                    // automatic side then sees networkRecoveryManualApplying and ignores its
                    // result. The try covers the short window where the finally block of
                    // RunNetworkRecoveryAsync disposes the source.
                    this.networkRecoveryCancellation?.Cancel();
                }
                catch (Exception)
                {
                }
            }

            return true;
        }

        #endregion
    }
}
