using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockDeploymentApp.BrandManagerNS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestfulAPI_Server;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Web.Services;
using SmartDockShared;
using SmartDockShared.Http.Request;
using SmartDockShared.Models;
using DockApp.Utils;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// Reads Docks on the main thread and blocks the caller until the list is built. The
        /// lower-case property names are the shape the list is handed out in, and isDockOffline is
        /// the text "True" or "False" (MQTTStatus true: offline).
        /// </summary>
        private IList ConnectedDocksController_OnGetConnectedDocks()
        {
            return MainThread.InvokeOnMainThreadAsync<IList>(() =>
            {
                List<object> lis = new List<object>();
                if (SmartDockSDK.Instance?.DockNaviSite?.Docks != null)
                {
                    foreach (Dock d in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        lis.Add(new
                        {
                            id = d.Id,
                            name = d.Name,
                            firmwareVersion = d.FirmwareMainVer,
                            model = d.Model.ToString(),
                            isDockOffline = d.MQTTStatus.ToString()
                        });
                    }
                }
                return lis;
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds one DockStatusControl per dock on the main thread, in the collection's order, and
        /// blocks the caller until it is done.
        /// </summary>
        private IList PortControlController_OnGetDockStatusControl()
        {
            return MainThread.InvokeOnMainThreadAsync<IList>(() =>
            {
                List<DockStatusControl> lis = new List<DockStatusControl>();
                if (SmartDockSDK.Instance?.DockNaviSite?.Docks != null)
                {
                    foreach (Dock d in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        lis.Add(new DockStatusControl(d.Status));
                    }
                }
                return lis;
            }).GetAwaiter().GetResult();
        }

        private async void PortControlController_OnRestPortControlById(string id, string dockStatusControlJson)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // ServerIP doubles as the status text while processing; the finally block puts
                    // the address back.
                    this.ServerIP = "Port Control Processing...";

                    if (SmartDockSDK.Instance.DockNaviSite?.Docks == null)
                    {
                        return;
                    }

                    DockStatusControl? parsedLocalData = null;
                    // Malformed JSON is swallowed here and leaves no jobs, so the method returns
                    // early. The finally block still restores ServerIP and releases the lock.
                    try
                    {
                        parsedLocalData = JsonConvert.DeserializeObject<DockStatusControl>(dockStatusControlJson);
                    }
                    catch (Exception) { }

                    var jobs = new List<Tuple<Dock, string, DeviceData>>();

                    foreach (Dock d in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        // Only the dock with the matching id is targeted, and only while its
                        // Status is known and MQTTStatus is not true.
                        if (d.Id == id && d.Status != null)
                        {
                            if (d.MQTTStatus != true)
                            {
                                if (parsedLocalData?.data != null && parsedLocalData.data.Count > 0)
                                {
                                    // Deserialized again for each dock so that each one gets its
                                    // own copy to trim and pad to its model; trimming one shared
                                    // object would leak one model's port counts into the next
                                    // dock's request.
                                    var localObj = JsonConvert.DeserializeObject<DockStatusControl>(dockStatusControlJson);
                                    if (localObj != null && localObj.data != null && localObj.data.Count > 0)
                                    {
                                        var data = localObj.data[0];
                                        // If the model lookup throws, every count stays zero and
                                        // each list present in the request is trimmed to empty
                                        // before sending.
                                        DockPortNums info = default;
                                        try { info = DeviceModelHelper.GetDockPortNumsByModel(d.Model); } catch { }

                                        // Lists longer than the model allows lose entries from the
                                        // end, and shorter ones repeat their last entry. With 3
                                        // USB-A ports, [1,0,1,1,0] becomes [1,0,1] and [0] becomes
                                        // [0,0,0]; an empty list is padded with default values.
                                        if (data.usbas != null)
                                        {
                                            while (data.usbas.Count > info.numUSBTypeAs) data.usbas.RemoveAt(data.usbas.Count - 1);
                                            while (data.usbas.Count < info.numUSBTypeAs) data.usbas.Add(data.usbas.LastOrDefault());
                                        }
                                        if (data.usbcs != null)
                                        {
                                            while (data.usbcs.Count > info.numUSBTypeCs) data.usbcs.RemoveAt(data.usbcs.Count - 1);
                                            while (data.usbcs.Count < info.numUSBTypeCs)
                                            {
                                                // Padding builds a new UsbCInfo for each slot, so
                                                // padded entries never share one object. An empty
                                                // list pads with 4.
                                                int lastVal = data.usbcs.LastOrDefault()?.st ?? 4;
                                                data.usbcs.Add(new UsbCInfo { st = lastVal });
                                            }
                                        }
                                        if (data.hdmis != null)
                                        {
                                            while (data.hdmis.Count > info.numHDMIs) data.hdmis.RemoveAt(data.hdmis.Count - 1);
                                            while (data.hdmis.Count < info.numHDMIs) data.hdmis.Add(data.hdmis.LastOrDefault());
                                        }
                                        if (data.dps != null)
                                        {
                                            while (data.dps.Count > info.numDPs) data.dps.RemoveAt(data.dps.Count - 1);
                                            while (data.dps.Count < info.numDPs) data.dps.Add(data.dps.LastOrDefault());
                                        }
                                        if (data.eths != null)
                                        {
                                            while (data.eths.Count > info.numEthernets) data.eths.RemoveAt(data.eths.Count - 1);
                                            while (data.eths.Count < info.numEthernets) data.eths.Add(data.eths.LastOrDefault());
                                        }
                                        if (data.audios != null)
                                        {
                                            while (data.audios.Count > info.numAudios) data.audios.RemoveAt(data.audios.Count - 1);
                                            while (data.audios.Count < info.numAudios) data.audios.Add(data.audios.LastOrDefault());
                                        }

                                        var str = JsonConvert.SerializeObject(localObj);
                                        // Item3 is the same trimmed DeviceData that was just
                                        // serialized into Item2, so later checks compare the dock
                                        // against exactly what was sent.
                                        jobs.Add(new Tuple<Dock, string, DeviceData>(d, str, data));
                                    }
                                }
                            }
                        }
                    }

                    if (jobs.Count == 0) return;

                    // At most three rounds. Each round resends to every unconfirmed dock and then
                    // polls up to 25 times. With checkStatus set, a round waits 500 + 25 × 200 =
                    // 5500 ms, about 16.5 s for all three. Without it there is no delay and every
                    // job matches on the first check.
                    int retryLoopCount = 0;
                    while (retryLoopCount <= 2 && jobs.Count > 0)
                    {
                        foreach (var job in jobs)
                        {
                            await SmartDockSDK.Instance?.Set_Control_Dock(job.Item1, job.Item2);
                        }

                        if (checkStatus)
                        {
                            await Task.Delay(500);
                        }

                        for (int check = 0; check < 25; check++)
                        {
                            if (checkStatus)
                            {
                                await Task.Delay(200);
                            }

                            // Walks backwards so RemoveAt does not shift an unchecked job into an
                            // index already visited.
                            for (int i = jobs.Count - 1; i >= 0; i--)
                            {
                                var job = jobs[i];
                                if (job.Item1.Status != null)
                                {
                                    DockStatusControl currentState = new DockStatusControl(job.Item1.Status);
                                    if (currentState.data != null && currentState.data.Count > 0 && CheckStatusMatches(job.Item3, currentState.data[0]))
                                    {
                                        jobs.RemoveAt(i);
                                    }
                                }
                            }
                            if (jobs.Count == 0) break;
                        }
                        retryLoopCount++;
                    }
                }
                catch (Exception)
                {
                    // failed
                }
                finally
                {
                    if (RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X == true)
                    {
                        ServerIP = RestfulAPI_ServerIP.ServerIP.ToString() + " (802.1X)";
                    }
                    else
                    {
                        ServerIP = RestfulAPI_ServerIP.ServerIP.ToString();
                    }
                    // Runs on every exit path, including the early returns and exceptions, so the
                    // per-id lock never stays held.
                    ZallaTia.Controllers.PortControlLockManager.ReleaseDevice(id);
                }
            });
        }

        
        public event EventHandler TopProgressFadeOutEvent;

        public ObservableCollection<FWUpdateTimesClass> FWUpdateTimes { get; set; }

        /// <summary>
        /// Same flow as the per-id handler, but it targets every dock with a Status and always
        /// waits between checks. It clears the global busy flag instead of a per-id lock.
        /// </summary>
        private async void PortControlController_RestPortControlEventHandler1(string dockStatusControlJson)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    this.ServerIP = "Port Control Processing...";

                    if (SmartDockSDK.Instance.DockNaviSite?.Docks == null)
                    {
                        return;
                    }

                    DockStatusControl? parsedLocalData = null;
                    try
                    {
                        parsedLocalData = JsonConvert.DeserializeObject<DockStatusControl>(dockStatusControlJson);
                    }
                    catch (Exception) { }

                    var jobs = new List<Tuple<Dock, string, DeviceData>>();

                    foreach (Dock d in SmartDockSDK.Instance.DockNaviSite.Docks)
                    {
                        if (d.Status != null)
                        {
                            if (d.MQTTStatus != true)
                            {
                                if (parsedLocalData?.data != null && parsedLocalData.data.Count > 0)
                                {
                                    var localObj = JsonConvert.DeserializeObject<DockStatusControl>(dockStatusControlJson);
                                    if (localObj != null && localObj.data != null && localObj.data.Count > 0)
                                    {
                                        var data = localObj.data[0];
                                        DockPortNums info = default;
                                        try { info = DeviceModelHelper.GetDockPortNumsByModel(d.Model); } catch { }

                                        if (data.usbas != null)
                                        {
                                            while (data.usbas.Count > info.numUSBTypeAs) data.usbas.RemoveAt(data.usbas.Count - 1);
                                            while (data.usbas.Count < info.numUSBTypeAs) data.usbas.Add(data.usbas.LastOrDefault());
                                        }
                                        if (data.usbcs != null)
                                        {
                                            while (data.usbcs.Count > info.numUSBTypeCs) data.usbcs.RemoveAt(data.usbcs.Count - 1);
                                            while (data.usbcs.Count < info.numUSBTypeCs)
                                            {
                                                int lastVal = data.usbcs.LastOrDefault()?.st ?? 4;
                                                data.usbcs.Add(new UsbCInfo { st = lastVal });
                                            }
                                        }
                                        if (data.hdmis != null)
                                        {
                                            while (data.hdmis.Count > info.numHDMIs) data.hdmis.RemoveAt(data.hdmis.Count - 1);
                                            while (data.hdmis.Count < info.numHDMIs) data.hdmis.Add(data.hdmis.LastOrDefault());
                                        }
                                        if (data.dps != null)
                                        {
                                            while (data.dps.Count > info.numDPs) data.dps.RemoveAt(data.dps.Count - 1);
                                            while (data.dps.Count < info.numDPs) data.dps.Add(data.dps.LastOrDefault());
                                        }
                                        if (data.eths != null)
                                        {
                                            while (data.eths.Count > info.numEthernets) data.eths.RemoveAt(data.eths.Count - 1);
                                            while (data.eths.Count < info.numEthernets) data.eths.Add(data.eths.LastOrDefault());
                                        }
                                        if (data.audios != null)
                                        {
                                            while (data.audios.Count > info.numAudios) data.audios.RemoveAt(data.audios.Count - 1);
                                            while (data.audios.Count < info.numAudios) data.audios.Add(data.audios.LastOrDefault());
                                        }

                                        var str = JsonConvert.SerializeObject(localObj);
                                        jobs.Add(new Tuple<Dock, string, DeviceData>(d, str, data));
                                    }
                                }
                            }
                        }
                    }

                    if (jobs.Count == 0) return;

                    int retryLoopCount = 0;
                    while (retryLoopCount <= 2 && jobs.Count > 0)
                    {
                        foreach (var job in jobs)
                        {
                            await SmartDockSDK.Instance?.Set_Control_Dock(job.Item1, job.Item2);
                        }

                        // Wait for all docks to apply the changes
                        await Task.Delay(500);

                        for (int check = 0; check < 25; check++)
                        {
                            await Task.Delay(200);
                            for (int i = jobs.Count - 1; i >= 0; i--)
                            {
                                var job = jobs[i];
                                if (job.Item1.Status != null)
                                {
                                    DockStatusControl currentState = new DockStatusControl(job.Item1.Status);
                                    if (currentState.data != null && currentState.data.Count > 0 && CheckStatusMatches(job.Item3, currentState.data[0]))
                                    {
                                        jobs.RemoveAt(i);
                                    }
                                }
                            }
                            if (jobs.Count == 0) break;
                        }

                        retryLoopCount++;
                    }
                }
                catch (Exception)
                {
                    // failed
                }
                finally
                {
                    if (RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X == true)
                    {
                        ServerIP = RestfulAPI_ServerIP.ServerIP.ToString() + " (802.1X)";
                    }
                    else
                    {
                        ServerIP = RestfulAPI_ServerIP.ServerIP.ToString();
                    }
                    // Cleared on every exit path so later port-control requests are not blocked.
                    ZallaTia.Controllers.PortControlLockManager.IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Only on versus off is compared: zero matches zero, and any positive value matches any
        /// positive value. Target 2 matches current 1, and target 0 does not match current 3. A
        /// negative value matches nothing, itself included.
        /// </summary>
        private bool CheckPortStateMatches(int target, int current)
        {
            if (target == 0 && current == 0) return true;
            if (target > 0 && current > 0) return true;
            return false;
        }

        /// <summary>
        /// Only the bit with value 4 is compared. Target 5 matches current 4 because both have it
        /// set; target 1 does not match current 5.
        /// </summary>
        private bool CheckPowerStateMatches(int target, int current)
        {
            bool targetPower = (target & 4) != 0;
            bool currentPower = (current & 4) != 0;
            return targetPower == currentPower;
        }

        /// <summary>
        /// Compares only sections present on both sides, and only up to the shorter list, so extra
        /// ports on either side are ignored. Audio ports are never compared. When checkStatus is
        /// off, everything counts as matching.
        /// </summary>
        private bool CheckStatusMatches(DeviceData target, DeviceData current)
        {
            if (!checkStatus) return true;

            if (target.dock != null && current.dock != null)
            {
                if (!CheckPowerStateMatches(target.dock.pwrSt, current.dock.pwrSt)) return false;
            }

            if (target.usbas != null && current.usbas != null)
            {
                for (int i = 0; i < Math.Min(target.usbas.Count, current.usbas.Count); i++)
                    if (!CheckPortStateMatches(target.usbas[i], current.usbas[i])) return false;
            }

            if (target.usbcs != null && current.usbcs != null)
            {
                for (int i = 0; i < Math.Min(target.usbcs.Count, current.usbcs.Count); i++)
                    if (!CheckPortStateMatches(target.usbcs[i].st, current.usbcs[i].st)) return false;
            }

            if (target.eths != null && current.eths != null)
            {
                for (int i = 0; i < Math.Min(target.eths.Count, current.eths.Count); i++)
                    if (!CheckPortStateMatches(target.eths[i], current.eths[i])) return false;
            }

            if (target.hdmis != null && current.hdmis != null)
            {
                for (int i = 0; i < Math.Min(target.hdmis.Count, current.hdmis.Count); i++)
                    if (!CheckPortStateMatches(target.hdmis[i], current.hdmis[i])) return false;
            }

            if (target.dps != null && current.dps != null)
            {
                for (int i = 0; i < Math.Min(target.dps.Count, current.dps.Count); i++)
                    if (!CheckPortStateMatches(target.dps[i], current.dps[i])) return false;
            }

            return true;
        }

        #region Action

        private List<Dock> Devices { get; }
        public List<Dock> FilteredDevices { get; set; }
        public ObservableCollection<Dock> ShowUIDevices { get; set; }

        public event EventHandler<bool> ServerIconPulseEvent;

        public event EventHandler LanguageEvent;
        public ICommand ShowDetailCommand { get; }
        public ICommand ShowBatchControlCommand { get; }

       
      
        public bool IsDeviceListNotRefreshing => !IsDeviceListRefreshing;
        public bool IsDevicesEmpty => AllDevicesCount == 0;


       

        /// <summary>
        /// Setting true selects every filtered device. Setting false clears them only when all are
        /// selected, so unchecking after a partial deselection leaves the remaining selections. Any
        /// exception leaves _isChecked unchanged and raises no notification.
        /// </summary>
        public bool AllDeleteSelect
        {
            get { return _isChecked; }
            set
            {
                try
                {
                    if (_isChecked != value)
                    {
                        if (value)
                        {
                            if (FilteredDevices != null && FilteredDevices.Count > 0)
                            {
                                FilteredDevices[0].UpdateData_BeSelectedToDeleteAsync(FilteredDevices, true);
                            }
                        }
                        else
                        {
                            if (FilteredDevices.All(obj => obj.BeSelectedToDelete.Value) == true)
                            {
                                FilteredDevices[0].UpdateData_BeSelectedToDeleteAsync(FilteredDevices, false);
                            }
                        }

                        _isChecked = value;
                        OnPropertyChanged(nameof(AllDeleteSelect));
                    }
                }
                catch { }
            }
        }

        public Command EnterCommand { get; }

        public event EventHandler RebindNoticeClosePageEvent;
        public event EventHandler ErrorlogClosePageEvent;
        public event EventHandler EnergySavedClosePageEvent;
        #endregion

        /// <summary>
        /// Resets the rebind and wait state each time the page appears. ReBindingProccess and
        /// BindProccessDone are consumed here, so each triggers its action at most once per
        /// setting.
        /// </summary>
        public async void Loaded()
        {
            this.LeavePageOpacity = 1;
            DateTime_Loaded = DateTime.Now;
            PageButtonVisble = true;
            isAutoRebinding = false;
            IsConnectWaiting = false;
            IsRebinding = false;
            AutoRebindCountString = rebindingOfflineInString + "20s.";

            if (App.FWUpgradeViewModel1 == null)
                App.FWUpgradeViewModel1 = new ViewModels.Firmwareupgrade.FWUpgradeViewModel();
            if (App.OSDViewModel1 == null)
                App.OSDViewModel1 = new ViewModels.OSD.OSDViewModel();
            // One-shot 100 ms timer, so the start message is sent once, off the current call.
            if (ReBindingProccess == true)
            {
                ServerOnProccess = new System.Timers.Timer(100);
                ServerOnProccess.Elapsed += ServerOnProccess_Elapsed;
                ServerOnProccess.AutoReset = false;
                ServerOnProccess.Enabled = true;
            }

            if (SmartDockSDK.Instance.DockNaviSite.Docks != null
                && SmartDockSDK.Instance.DockNaviSite.Docks.Count > 0
                && ReBindingProccess == true)
            {
                // Cleared before StartAutoRebind, and again below whether or not any docks exist.
                ReBindingProccess = false;
                StartAutoRebind(false);
            }
            ReBindingProccess = false;
            DontRefreshPages = false;

            if (DevicesViewModel.BindProccessDone == true)
            {
                DevicesViewModel.BindProccessDone = false;
                StartWaitConnectAfterBind();
            }

            RefreshPageSwitcher(this.PageValueOfDevices);

            if (SmartDockDeploymentApp.Utils.NetworkMonitor.TargetNICId != null)
            {
                var dot1xInf = Dot1xLib.Detector.GetInterfaceDetails2(SmartDockDeploymentApp.Utils.NetworkMonitor.TargetNICId);
                // Set from the NIC on every load; ServerIP gets the 802.1X suffix only when it is
                // detected.
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = dot1xInf.Is802p1X;
                if (dot1xInf.Is802p1X == true)
                {
                    ServerIP = RestfulAPI_ServerIP.ServerIP.ToString() + " (802.1X)";
                }
            }
            else
            {
                RestfulAPI_SimDatabase.SimulationDatabase.Is802p1X = false;
            }

            Col_ModelWidth = new GridLength(BrandManager.GetDeviceListModelWidth());
        }

        public async void LoadedeDashboard()
        {
            this.LeavePageOpacity = 1;
            DateTime_Loaded = DateTime.Now;
            DontRefreshPages = true;
            PageButtonVisble = true;
            DashboardRefreshCount = 0;
            if (FirmwareurlsService.Firmwareurls1 != null && FirmwareurlsService.Firmwareurls1.content != null && FirmwareurlsService.Firmwareurls1.content.Count > 0)
            {
                foreach (var firmware in FirmwareurlsService.Firmwareurls1?.content)
                {
                    // Entries with a blank name or version are skipped. For each name only the
                    // highest Get_VersionValue is kept, whatever the order of the entries.
                    if (string.IsNullOrWhiteSpace(firmware.version) == false && string.IsNullOrWhiteSpace(firmware.name) == false)
                    {
                        if (FirmwareLatestVersion.ContainsKey(firmware.name))
                        {
                            int existingVersion = FirmwareLatestVersion[firmware.name];
                            if (FirmwareurlsService.Get_VersionValue(firmware.version) > existingVersion)
                            {
                                FirmwareLatestVersion[firmware.name] = FirmwareurlsService.Get_VersionValue(firmware.version);
                            }
                        }
                        else
                        {
                            FirmwareLatestVersion[firmware.name] = FirmwareurlsService.Get_VersionValue(firmware.version);
                        }
                    }
                }
            }
            // Runs the tick handler once right away with null sender and args, while the count is
            // 0, before the one-second timer takes over.
            DashboardProccess_Elapsed1(null, null);

            DashboardRefreshCount = DashboardRefreshFreq;
            DashboardRefreshString = $"The chart updates every {DashboardRefreshCount} seconds.";
            if (DashboardProccess == null)
            {
                // Created once and kept until Dispose_DashboardPage nulls it; ticks every second.
                DashboardProccess = new System.Timers.Timer(1000);
                DashboardProccess.Elapsed += DashboardProccess_Elapsed1;
                DashboardProccess.AutoReset = true;
            }
            if (DashboardProccess.Enabled == false)
            {
                DashboardProccess.Enabled = true;
            }
        }

        public DevicesViewModel()
        {
            // Shell makes the device page, and so this view model, again when it comes back to it: the
            // newest one follows the network monitor, the REST server, the broker and the Expo API, or
            // each would run its own change, recovery and port control.
            if (App.DeviceViewModel1 is DevicesViewModel previous)
            {
                NetworkMonitor.NetworkMonitorEvent -= previous.NetworkMonitor_NetworkMonitorEvent;
                NetworkMonitor.ServerIPChangedEvent -= previous.NetworkMonitor_ServerIPChangedEvent;
                NetworkMonitor.NetworkLostEvent -= previous.NetworkMonitor_NetworkLostEvent;
                NetworkMonitor.NetworkLostCheckingEvent -= previous.NetworkMonitor_NetworkLostCheckingEvent;
                ZallaTia.Controllers.DocksController.RestDockEventHandler1 -= previous.DocksController_RestDockEventHandler1;
                ZallaTia.Controllers.DockconfsController.RestDockconfsEventHandler1 -= previous.DockconfsController_RestDockconfsEventHandler1;
                ZallaTia.Controllers.SitemqttcertsController.RestMQTTCertsEventHandler1 -= previous.SitemqttcertsController_RestMQTTCertsEventHandler1;
                ZallaTia.Controllers.SitemqttcertsController.SaveToDatabase -= previous.SitemqttcertsController_SaveToDatabase;
                MQTTnet.Samples.Server.Server_Simple_Samples.DevicePageEventHandler1 -= previous.Server_Simple_Samples_DevicePageEventHandler1;
                ZallaTia.Controllers.ConnectedDocksController.OnGetConnectedDocks -= previous.ConnectedDocksController_OnGetConnectedDocks;
                ZallaTia.Controllers.PortControlController.OnGetDockStatusControl -= previous.PortControlController_OnGetDockStatusControl;
                ZallaTia.Controllers.PortControlController.RestPortControlEventHandler1 -= previous.PortControlController_RestPortControlEventHandler1;
                ZallaTia.Controllers.PortControlController.OnRestPortControlById -= previous.PortControlController_OnRestPortControlById;
            }
            // The device page and the dashboard share the newest view model.
            App.DeviceViewModel1 = this;
            _mainThreadContext = SynchronizationContext.Current;
            Devices = new List<Dock>();
            FilteredDevices = new List<Dock>();
            ShowUIDevices = new ObservableCollection<Dock>();
            FWUpdateTimes = new ObservableCollection<FWUpdateTimesClass>();
            FirmwareLatestVersion = new Dictionary<string, int>();
            ShowDetailCommand = DeviceDetailCommand;
            ShowBatchControlCommand = BatchControlCommand;
            EnterCommand = new Command(PageSwitcherEntry);

            Language_Initial();
            SelectModel = SelectOnline = SelectInUse = SelectPower = SelectUSB = SelectVideo = SelectAudio = allString;
            SelectEthernet = SelectFirmwareVersion = SelectFirmwareStatus = allString;
            Btn_Color = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            BrandManager.GetPageSwitchColor(out string labColor, out string entryColor);
            PageSwitLabColor = Get_Resources_Color(labColor);
            PageSwitEntColor = Get_Resources_Color(entryColor);
            PageValueOfDevices = 1;
            PageLabelOfDevices = "1 / 1";
            IsBindBtn1Visible = IsDeleteBtn1Visible = IsExportBtn1Visible = IsBatchBtn1Visible = true;
            Dashboard_IsVisible = RestfulAPI_SimDatabase.SimulationDatabase.DashboardEnable;
            OSD_IsVisible = RestfulAPI_SimDatabase.SimulationDatabase.OSDEnable;
            CurrentStatusVisible = true;
            ServerIP = RestfulAPI_ServerIP.ServerIP?.ToString();
            Img_InterfaceStatus = "lasttimeapp.png";
            ITHourlyWage = "40";
            EnergyCostPK = "0.35";

            // The network monitor's events reach the device page through these handlers.
            NetworkMonitor.NetworkMonitorEvent += NetworkMonitor_NetworkMonitorEvent;
            NetworkMonitor.ServerIPChangedEvent += NetworkMonitor_ServerIPChangedEvent;
            NetworkMonitor.NetworkLostEvent += NetworkMonitor_NetworkLostEvent;
            NetworkMonitor.NetworkLostCheckingEvent += NetworkMonitor_NetworkLostCheckingEvent;
            // The REST server's requests, the broker's in-use count and the Expo API reach it here.
            ZallaTia.Controllers.DocksController.RestDockEventHandler1 += DocksController_RestDockEventHandler1;
            ZallaTia.Controllers.DockconfsController.RestDockconfsEventHandler1 += DockconfsController_RestDockconfsEventHandler1;
            ZallaTia.Controllers.SitemqttcertsController.RestMQTTCertsEventHandler1 += SitemqttcertsController_RestMQTTCertsEventHandler1;
            ZallaTia.Controllers.SitemqttcertsController.SaveToDatabase += SitemqttcertsController_SaveToDatabase;
            MQTTnet.Samples.Server.Server_Simple_Samples.DevicePageEventHandler1 += Server_Simple_Samples_DevicePageEventHandler1;
            ZallaTia.Controllers.ConnectedDocksController.OnGetConnectedDocks += ConnectedDocksController_OnGetConnectedDocks;
            ZallaTia.Controllers.PortControlController.OnGetDockStatusControl += PortControlController_OnGetDockStatusControl;
            ZallaTia.Controllers.PortControlController.RestPortControlEventHandler1 += PortControlController_RestPortControlEventHandler1;
            ZallaTia.Controllers.PortControlController.OnRestPortControlById += PortControlController_OnRestPortControlById;

            _ = LoadDevicesAsync();
        }

        public override void Dispose()
        {
        }


        public void Dispose_DashboardPage()
        {
            // Only an enabled timer is stopped and dropped; a timer that exists but is disabled
            // stays as it is. Nulling it makes the next dashboard load create a fresh one.
            if (DashboardProccess != null
                && DashboardProccess.Enabled == true)
            {
                try
                {
                    DashboardProccess.Enabled = false;
                }
                catch
                {

                }
                try
                {
                    DashboardProccess.Dispose();
                }
                catch
                {

                }
                try
                {
                    DashboardProccess = null;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// AutoReset is false, so this message is sent once per Loaded.
        /// </summary>
        private void ServerOnProccess_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            MessagingCenter.Send(this, "Run_RestAPI_and_MQTT");
        }

        // ---- Helpers: start/update the wait-connect proccess ----
        private void StartWaitConnectAfterBind()
        {
            try
            {
                if (isAutoRebinding == true)
                {
                    return;
                }
                if (SmartDockSDK.Instance?.DockNaviSite?.Docks == null || SmartDockSDK.Instance.DockNaviSite.Docks.Count == 0)
                {
                    return;
                }
                this.LastApiRequestTime = DateTime.Now;
                stopServerChangeProces = false;
                isAutoRebinding = true;
                IsConnectWaiting = true;
                IsRebinding = false;

                this.AutoRebindCount = AutoRebindWaitSeconds;
                AutoRebindCountString = waitConnectInString + AutoRebindWaitSeconds.ToString() + "s.";

                // Device progress is shown only when bound UUIDs are known; the countdown runs
                // either way.
                if (BindDeviceUUIDs.Count > 0)
                {
                    ResetDeviceConnectProgress(BindDeviceUUIDs, BindDeviceUUIDs.Count);
                    StartTopProgress(TopProgressPhase.Bind, topProgressBindWord);
                }

                // The one-shot timer is created once and reused; enabling it starts a single wait
                // loop 500 ms later.
                if (WaitConnectProccess == null)
                {
                    WaitConnectProccess = new System.Timers.Timer(500);
                    WaitConnectProccess.Elapsed += WaitConnectProccess_Elapsed;
                    WaitConnectProccess.AutoReset = false;
                }
                WaitConnectProccess.Enabled = true;
            }
            catch
            {

            }
        }

        

        /// <summary>
        /// Waits on the main thread, polling about every 10 ms. It stops when every dock has
        /// MQTTStatus false, when AllDeviceConnected holds, when the countdown goes below zero,
        /// after 180 s, or when stopServerChangeProces is set.
        /// </summary>
        private async void WaitConnectProccess_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                DateTime deadline = DateTime.Now.AddSeconds(AutoRebindWaitSeconds);
                DateTime hardDeadline = DateTime.Now.AddSeconds(AutoRebindWaitMaxSeconds);
                bool allConnected = false;
                try
                {
                    do
                    {
                        // All() on an empty dock list is true, so no docks ends the wait at once
                        // as connected.
                        allConnected = SmartDockSDK.Instance.DockNaviSite.Docks.All(item =>
                                (item.MQTTStatus != null && !item.MQTTStatus == true));
                        if (allConnected == true)
                        {
                            break;
                        }

                        SyncDeviceConnectFromDockStatus();
                        if (AllDeviceConnected())
                        {
                            allConnected = true;
                            break;
                        }

                        await Task.Delay(10);
                        DateTime candidate = LastApiRequestTime.AddSeconds(AutoRebindWaitSeconds);
                        // The deadline only moves later and never reaches the 180 s cap. Starting
                        // at t=0 with an API request at t=15 moves it from 20 to 35; a request at
                        // t=170 would give 190 and is ignored.
                        if (candidate > deadline && candidate < hardDeadline)
                        {
                            deadline = candidate;
                        }
                        // The cast truncates toward zero, so the countdown reads 0 for the last
                        // second and only turns negative a full second after the deadline; at 0.4
                        // s past it, (int)(-0.4) is 0 and the loop keeps waiting.
                        this.AutoRebindCount = (int)(deadline - DateTime.Now).TotalSeconds;

                        AutoRebindCountString = waitConnectInString + AutoRebindCount + "s.";

                        if (AutoRebindCount < 0)
                        {
                            AutoRebindCount = 0;
                            break;
                        }
                        if (DateTime.Now > hardDeadline)
                        {
                            AutoRebindCount = 0;
                            break;
                        }
                    }
                    while (stopServerChangeProces == false);
                }
                catch (Exception)
                {
                    // failed
                }
                finally
                {
                    isAutoRebinding = false;
                    IsConnectWaiting = false;
                    IsRebinding = false;
                    AutoRebindCount = 0;
                    if (WaitConnectProccess != null)
                    {
                        WaitConnectProccess.Enabled = false;
                    }
                    if (RebindNoticeClosePageEvent != null)
                    {
                        RebindNoticeClosePageEvent?.Invoke(this, EventArgs.Empty);
                    }
                    // Checked once more here so that a device that connected during the last poll
                    // still counts as success.
                    FinishTopProgress(allConnected || AllDeviceConnected());
                    if (allConnected == false)
                    {
                        // Passes false so the idle window keeps the last API request time instead
                        // of restarting now.
                        ArmNetworkDiagnostic(false);
                    }
                }
            });
            
        }

        /// <summary>
        /// One-second repeating watchdog, created once and re-enabled on each call. With
        /// resetIdleTime, its idle window restarts now.
        /// </summary>
        private void ArmNetworkDiagnostic(bool resetIdleTime = true)
        {
            try
            {
                if (resetIdleTime == true)
                {
                    this.LastApiRequestTime = DateTime.Now;
                }
                if (NetDiagWatchdog == null)
                {
                    NetDiagWatchdog = new System.Timers.Timer(1000);
                    NetDiagWatchdog.Elapsed += NetDiagWatchdog_Elapsed;
                    NetDiagWatchdog.AutoReset = true;
                }
                NetDiagWatchdog.Enabled = true;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Push the idle-timeout window out by another 20 s.
        /// </summary>
        private void TouchApiRequestTime()
        {
            this.LastApiRequestTime = DateTime.Now;
        }
    }
}
