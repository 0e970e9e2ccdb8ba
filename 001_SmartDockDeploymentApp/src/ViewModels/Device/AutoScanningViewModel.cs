using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MQTTnet.Samples.Server;
using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Pages;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Utils;
using Microsoft.Maui.Graphics;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using CommunityToolkit.Maui;

namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class AutoScanningViewModel : AuthorizedBaseViewModel
{
    private bool onlyOneBuildAPIandMQTT = false;
    private bool goHomeTrigger = false;

    private bool manuel_Exit = false;

    private string nextString;
    private string doneString;
    private string cantFoundDock;
    private string scanDockString;
    private string retryString;
    private string cancelString;
    private string okString;
    private string navigationErrorString;
    private string dockAddFailString;
    private string dockAddSuccessString;
    private string dockAddUnSuccessString;
    private string iDString;
    private string errorMessageString;
    private string errorString;
    private string warningString;
    private string selectOneDeviceString;

    [ObservableProperty]
    private AddDeviceStage stage;
    [ObservableProperty]
    SmartDockShared.Models.Location selectedOffice;
    [ObservableProperty]
    Group selectedDepartment;
    [ObservableProperty]
    private double? addingProgress;
    [ObservableProperty]
    TimeSpan addingEstimatedTime;
    [ObservableProperty]
    bool? interfaceIPShow;
    [ObservableProperty]
    public Color scanningColor;
    [ObservableProperty]
    public Color discoveredColor;
    [ObservableProperty]
    public bool? nextButtonVisible;
    [ObservableProperty]
    public bool? backButtonVisible;
    [ObservableProperty]
    public float? leavePageOpacity;

    [ObservableProperty]
    public string nextButtonText;
    [ObservableProperty]
    public float? imageOpacity;
    [ObservableProperty]
    public float? scanned_View_Opacity;
    [ObservableProperty]
    public double? doneProgrees;
    [ObservableProperty]
    public bool? doneProgreesVisble;
    [ObservableProperty]
    public bool? errorLogVisble;
    [ObservableProperty]
    public bool? errorLogBVisble;
    [ObservableProperty]
    public Color btn_ClickBColor;
    [ObservableProperty]
    public Color btn_Color;
    [ObservableProperty]
    public string deviceProgressText;
    [ObservableProperty]
    public string logProgressText;

    [ObservableProperty]
    public string leftSideImg;

    public AutoScanningViewModel()
    {
        DoneProgrees  = 0;
        DoneProgreesVisble = false;
        ErrorLogVisble = false;
        ErrorLogBVisble = false;

        Btn_Color = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        Btn_ClickBColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.BtnClick_Color);
        LeftSideImg = BrandManager.Get_LeftSideBackImg();

        Language_Initial();
    }

    private void Language_Initial()
    {
        nextString = App.LocManager["IPRangePage_Next"];
        doneString = App.LocManager["AutoScanPage_Done"];
        cantFoundDock = App.LocManager["AutoScanPage_CantFoundDock"];
        scanDockString = App.LocManager["AutoScanPage_ScanDock"];
        retryString = App.LocManager["AutoScanPage_Retry"];
        cancelString = App.LocManager["StartPage_Cancel"];
        okString = App.LocManager["WelcomPage_OK"];
        navigationErrorString = App.LocManager["DevicePage_NavigationError"];
        dockAddFailString = App.LocManager["AutoScanPage_DockAddFail"];
        dockAddSuccessString = App.LocManager["AutoScanPage_DockAddSuccess"];
        dockAddUnSuccessString = App.LocManager["AutoScanPage_DockAddUnSuccess"];
        iDString = App.LocManager["AutoScanPage_ID"];
        errorMessageString = App.LocManager["AutoScanPage_ErrorMessage"];
        errorString = App.LocManager["WelcomPage_Error"];
        warningString = "";
        selectOneDeviceString = App.LocManager["DevicePage_SelectOneDevice"];
    }

    CountDownTimer estimatedCountDownTimer;

    CancellationTokenSource? scanCancellation;

    CancellationTokenSource? addingCancellation;

    public ObservableRangeCollection<DiscoveredDevice> Discovereds { get; } = new ObservableRangeCollection<DiscoveredDevice>();

    public async void OnNavigatedTo()
    {
        // Progress and button state are reset on every visit to the page.
        DoneProgrees = 0; DoneProgreesVisble = false;
        ErrorLogVisble=false; ErrorLogBVisble = false;
        ScanningColor = Get_Resources_Color("Black");
        DiscoveredColor = Get_Resources_Color("Greyscale600");
        NextButtonText = nextString;
        InterfaceIPShow = true;
        NextButtonVisible = true;
        BackButtonVisible = true;
        LeavePageOpacity = 1;
        ImageOpacity = 1;

        // Setting Stage to the value it already holds raises no change notification, so
        // OnStageChanged would not run; the scan is started directly here instead. Any other stage
        // is switched to Scanning, and the change handler starts the scan.
        if (Stage == AddDeviceStage.Scanning)
        {
            await StartScanDeviceAsync();
        }
        else
        {
            Stage = AddDeviceStage.Scanning;
        }

        manuel_Exit = false;
    }

    internal static Color Get_Resources_Color(string key)
    {
        try
        {
            // A missing key, or a value that is not a Color and makes the cast throw, falls back
            // to white.
            if (Application.Current.Resources.TryGetValue(key, out object? val))
            {
                return (Color)val;
            }
        }
        catch { }
        return Color.FromArgb("#FFFFFF");
    }

    /// <summary>
    /// Must be called before ErrorLogAsync or GotoMain, which read the page's checkbox and UUID
    /// lists.
    /// </summary>
    public void SetAutoScanningPage(AutoScanningPage autoScanningPage)
    {
        _autoScanningPage = autoScanningPage;
    }

    [RelayCommand]
    async Task NextStage()
    {
        switch (Stage)
        {
            case AddDeviceStage.Scanned:

                DateTime dateTime = DateTime.Now; 
                float sec = 1.5f; int delay = 20;

                // With sec = 1.5 and delay = 20 ms, scale = 1 / 75 ≈ 0.0133, so the fade takes
                // about 75 steps of 20 ms. The elapsed-time check ends the fade at 2.5 s if the
                // delays run long.
                float scale = 1f / (sec / (delay / 1000f));
                for (float i = 1; i >= 0; i -= scale)
                {
                    if ((DateTime.Now - dateTime).TotalSeconds > sec + 1)
                    {
                        LeavePageOpacity = 0; break;
                    }
                    LeavePageOpacity = i - 0.05f < 0 ? 0 : i - 0.05f;
                    await Task.Delay(delay);
                }
                // Opacity goes back to 1 before Stage changes, so the Adding view appears fully
                // opaque.
                LeavePageOpacity = 1;

                Stage = AddDeviceStage.Adding;
                break;

            case AddDeviceStage.Adding:
                // Re-entrancy guard for Done. It stays set for 1 s after GotoMain returns, so a
                // repeated tap in that window is ignored.
                if (goHomeTrigger == true) return;
                goHomeTrigger = true;
                await GotoMain();
                await Task.Delay(1000);
                goHomeTrigger = false;
                break;
        }
    }

    [RelayCommand]
    async Task BackPri()
    {
    }

    // Scanning Stage
    async Task StartScanDeviceAsync()
    {
        try
        {
            NextButtonVisible = BackButtonVisible = false;
            manuel_Exit = false;
            scanCancellation = new CancellationTokenSource();
            Discovereds.Clear();

            // Shared scan counters are reset so progress from an earlier scan does not carry over.
            SimulationDatabase.Scanning_Progres = 0;
            SimulationDatabase.Scanning_Wording = "Scanning...";
            SimulationDatabase.ScanningDeviceCount = 0;
            Custom_IP.IP_Counter = 0;

            try
            {
                // The timer runs only while scanning; finally turns it off whether the scan
                // succeeds, fails or is cancelled.
                if (SimulationDatabase.Scanning_Timer.Enabled == false)
                {
                    SimulationDatabase.Scanning_Timer.Enabled = true;
                }
            }
            catch
            {
            }

            await Task.Delay(1000);

            SnmpManager.Clear_IP_And_CommunityString();

            // Each custom IP is scanned in turn with the same token, and results are appended in
            // scan order.
            for (int i = 0; i < SmartDockSDK.Custom_IPs.Count; i++)
            {
                var result = await BrandManager.SnmpManager1.DiscoverDevicesAsync(scanCancellation.Token, SmartDockSDK.Custom_IPs[i], PinCheck.PinCheck1.PinCode);

                if (result.Any())
                {
                    Discovereds.AddRange(result);
                }
            }

            // The localized "not found" message becomes the text of the retry dialog.
            if (!Discovereds.Any())
                throw new InvalidOperationException(cantFoundDock);

            // The adding stage and the bind-UUID list read this array by index, so its order must
            // match the checkbox list.
            SmartDockSDK.Discovereds = Discovereds.ToArray();
            
            // Log discovered devices for diagnostics
            SmartDockDeploymentApp.Utils.NetworkDiagnosticHelper.LogDiscovered(SmartDockSDK.Discovereds, "Bind Scan");

            Stage = AddDeviceStage.Scanned;
        }
        catch (Exception ex)
        {
            // Cancellation ends the scan silently, with no retry dialog and no navigation.
            if (ex is OperationCanceledException)
                return;

            if (scanCancellation.IsCancellationRequested)
                return;

            // Retry runs the whole scan again. This call's finally still runs afterwards and only
            // disables the timer and shows the buttons again.
            if (await Shell.Current.CurrentPage.DisplayAlert(scanDockString, ex.Message, retryString, cancelString))
            {
                await StartScanDeviceAsync();
                return;
            }


            try
            {
                // When retry is declined, the page asks to go back to the bind page.
                MessagingCenter.Send(this, "NavigateToBind");
            }
            catch (Exception ex1)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, ex1.Message, okString));
            }


        }
        finally
        {
            try
            {
                if (SimulationDatabase.Scanning_Timer.Enabled == true)
                {
                    SimulationDatabase.Scanning_Timer.Enabled = false;
                }
            }
            catch
            {
            }

            NextButtonVisible = BackButtonVisible = true;
        }
    }


    // Adding Stage
    async Task StartAddDeviceAsync(List<bool> deviceSelected_Ckb)
    {
        try
        {
            int progressNum = 0;
            addingCancellation = new CancellationTokenSource();

            // An empty array keeps the Length checks in the progress callbacks and the finally
            // block from throwing.
            if (SmartDockSDK.Discovereds == null)
            {
                SmartDockSDK.Discovereds = new DiscoveredDevice[0];
            }

            DoneProgreesVisble = true;
            DoneProgrees = 0;

            await SmartDockSDK.Instance.DockNaviSite.SetClearFlagCmd(SmartDockSDK.Discovereds, deviceSelected_Ckb, (num) =>
            {
                // Float division by a zero length gives Infinity or NaN instead of throwing, so an
                // empty list jumps straight to the end of this phase.
                if (SmartDockSDK.Discovereds.Length == 0)
                {
                    DoneProgrees = 0.3f;
                    return;
                }
                // The clear phase fills progress 0 to 0.3, the simulated phase 0.3 to 0.5, and the
                // add phase 0.5 to 1.0. Both callbacks divide by the number of discovered devices,
                // not the number selected. For example, with 4 discovered and num = 2 this gives
                // 0.15 here and 0.75 in the add phase.
                DoneProgrees = (float)num / (float)SmartDockSDK.Discovereds.Length * 0.3f;
            });

            // ------ Start here to simulate device progress ------
            int _delay1 = 50;
            if (deviceSelected_Ckb == null ||
                deviceSelected_Ckb.Count == 0 ||
                !deviceSelected_Ckb.Any(b => b))
            {
                _delay1 = 1;
            }

            DateTime dateTime = DateTime.Now;
            // About 100 steps of 50 ms, roughly 5 s, capped at 6 s. With nothing selected each
            // step waits only 1 ms.
            for (float i = 0; i < 1; i += 0.01f)
            {
                DoneProgrees = i / 5 + 0.3f;
                await Task.Delay(_delay1);
                if ((DateTime.Now - dateTime).TotalSeconds > 6) break;
            }

            // ------ End here to simulate device progress ------

            await Server_Simple_Samples.LockMQTTInterceptingAsync(); // Lock MQTT Intercepting
            (Dock[] sucessList, Dictionary<Guid, Exception> errorList) result = await SmartDockSDK.Instance.DockNaviSite.StartAddDevicesAsync(SmartDockSDK.Discovereds, deviceSelected_Ckb, PinCheck.PinCheck1.PinCode, addingCancellation.Token, num =>
            {
                progressNum = num;
                if (SmartDockSDK.Discovereds.Length == 0)
                {
                    DoneProgrees = 1f;
                    return;
                }
                DoneProgrees = 0.5 + (float)num / (float)SmartDockSDK.Discovereds.Length / 2;
            });

            DoneProgrees = 1f;
            await Task.Delay(50);

            SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();
            SimulationDatabase.Save_RestfulAPI_Endpoint();

            dateTime = DateTime.Now;
            float sec = 0.5f;
            if (!onlyOneBuildAPIandMQTT) sec = 0.5f;
            int delay = 20;

            // sec = 0.5 gives scale = 0.04, which is about 25 steps of 20 ms, with the fade capped
            // at 1.5 s.
            float scale = 1f / (sec / (delay / 1000f));
            for (float i = 1; i >= 0; i -= scale)
            {
                if ((DateTime.Now - dateTime).TotalSeconds > sec + 1)
                {
                    ImageOpacity = 0;
                    break;
                }
                ImageOpacity = i - 0.05f < 0 ? 0 : i - 0.05f;
                await Task.Delay(delay);
            }

            // A summary of successes and failures comes first, then one entry per failed device
            // keyed by its ID.
            if (result.errorList.Count != 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(dockAddFailString, $"{(result.sucessList.Length == 0 ? string.Empty : $"{result.sucessList.Length} {dockAddSuccessString}\n")}{result.errorList.Count} {dockAddUnSuccessString}", cancelString);

                string erroMsg = "";

                foreach (var item in result.errorList)
                {
                    erroMsg += $"{iDString}: {item.Key}\r\n{errorMessageString}: {item.Value.Message}\r\n";
                }
                await Shell.Current.CurrentPage.DisplayAlert(errorString, erroMsg, cancelString);
            }
        }
        finally
        {
            // Releases the lock taken before StartAddDevicesAsync on every exit path, including
            // when the add throws.
            await Server_Simple_Samples.UnLockMQTTInterceptingAsync();

            // Set the Device to bind UUIDs list
            try
            {
                // Runs even when adding throws. It records the UUIDs of selected indexes, which
                // line up with SmartDockSDK.Discovereds, and skips indexes past its end. Any
                // exception, including a null selection list, is swallowed so that
                // BindProccessDone is still set.
                DevicesViewModel.BindDeviceUUIDs = new List<string>();
                for (int i = 0; i < deviceSelected_Ckb.Count; i++)
                {
                    if (deviceSelected_Ckb[i] == true &&
                        SmartDockSDK.Discovereds.Length > i)
                    {
                        DevicesViewModel.BindDeviceUUIDs.Add(SmartDockSDK.Discovereds[i].Variable.UUID.ToString());
                    }
                }
            }
            catch
            {
            }
            
            DevicesViewModel.BindProccessDone = true;
        }
    }

    partial void OnStageChanged(AddDeviceStage oldValue, AddDeviceStage newValue)
    {
        switch (newValue)
        {
            case AddDeviceStage.Scanning:
                // Fire-and-forget is used here because StartScanDeviceAsync catches its own
                // exceptions.
                _ = StartScanDeviceAsync();
                break;
            case AddDeviceStage.Adding:
                BackButtonVisible = false;
                // The error-log export button is shown only when logging is enabled.
                ErrorLogVisble = RestfulAPI_SimDatabase.SimulationDatabase.LogEnable;
                ErrorLogBVisble = false;
                NextButtonText = doneString;
                ScanningColor = Get_Resources_Color("Greyscale600");
                DiscoveredColor = Get_Resources_Color("Black");
                InterfaceIPShow = false;
                break;
        }
    }

    [RelayCommand]
    async Task ErrorLogAsync()
    {
        // Swaps the export button for its busy state; finally swaps them back on every exit,
        // including a cancelled folder pick.
        ErrorLogBVisble= true;
        ErrorLogVisble = false; 
        try
        {
            var selectedIndexOfDevice = _autoScanningPage.Get_DeviceSelected_Ckb();
            var device_UUID = _autoScanningPage.Get_DeviceUUID();

            if (selectedIndexOfDevice == null || selectedIndexOfDevice.Count <= 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, okString);
                return;
            }

            if (selectedIndexOfDevice.All(x => x == false))
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, okString);
                return;
            }

            // Devices are picked by checkbox index, so the checkbox list must match Discovereds
            // one-to-one.
            if (selectedIndexOfDevice.Count != Discovereds.Count)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, okString);
                return;
            }

            List<DiscoveredDevice> discoveredDevices = new List<DiscoveredDevice>();
            for (int i = 0; i < selectedIndexOfDevice.Count; i++)
            {
                if (selectedIndexOfDevice[i] == true)
                {
                    discoveredDevices.Add(Discovereds[i]);
                }
            }

            if (discoveredDevices.Count <= 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, okString);
                return;
            }

            string folderResultPath = "";
            // The folder picker runs on the main thread.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                string initialFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var result = await CrossPlatformFilePicker.PickFolderAsync("", CancellationToken.None);
                folderResultPath = result ?? "";
            });


            // A cancelled pick returns null, which becomes an empty path and ends the export.
            if (String.IsNullOrWhiteSpace(folderResultPath))
            {
                return;
            }

            // A timestamped subfolder (yyyy_MM_dd_HH_mm_ss) keeps repeated exports from
            // overwriting each other.
            var newFolder = Path.Combine(folderResultPath, $"{AppInfo.Current.Name} Log {DateTime.Now:yyyy_MM_dd_HH_mm_ss}");
            Directory.CreateDirectory(newFolder);

            DeviceProgressText = "";
            LogProgressText = "";
            // The progress popup opens here, and ErrorlogClosePageEvent in finally closes it.
            ErrorlogPopPageEvent?.Invoke(this, EventArgs.Empty);

            await Task.Delay(1000);
            
            for (int i = 0; i < discoveredDevices.Count; i++)
            {
                DeviceProgressText = $"Processing Device ({i + 1} of {discoveredDevices.Count})";

                var filePath = "";
                try
                {
                    var deviceModel = discoveredDevices[i].Variable.Model;
                    var deviceSerialNo = discoveredDevices[i].Variable.SerialNo;
                    var fileName = deviceModel + "_" + deviceSerialNo + ".csv";
                    filePath = Path.Combine(newFolder, fileName);

                    // Creates or truncates the file, then writes the header. If this fails the
                    // device is skipped.
                    File.WriteAllText(filePath, "");

                    File.AppendAllText(filePath, "Time stamp(ms),Error code,Module ID,Information" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    if(discoveredDevices[i].Variable.Model!=null)
                    {
                        if (discoveredDevices[i].Variable.SerialNo != null)
                        {
                            var msg = $"{discoveredDevices[i].Variable.Model}, {discoveredDevices[i].Variable.SerialNo}, {ex.Message}{Environment.NewLine}";
                        }
                    }

                    continue;
                }

                // A failure while reading one device's log leaves its file as it is and moves on
                // to the next device.
                try
                {
                    var logCount = await ErrorLogHelper.GetDockErrorLogCount(discoveredDevices[i].Variable.IPAddress.ToString());
                    var logCountInt = logCount;
                    // A zero or negative count leaves a file that holds only the header.
                    if (logCountInt <= 0)
                    {
                        continue;
                    }

                    for (int j = 0; j < logCountInt; j++)
                    {
                        LogProgressText = $"Writing Log Entry: {j + 1} / {logCountInt}";

                        // Entries are read one at a time: set the index on the dock, wait 50 ms,
                        // then read the entry at that index.
                        await ErrorLogHelper.SetDockErrorLogIndex(discoveredDevices[i].Variable.IPAddress.ToString(), j);
                        await Task.Delay(50);
                        var logResult = await ErrorLogHelper.GetDockErrorLog(discoveredDevices[i].Variable.IPAddress.ToString());
                        if (String.IsNullOrWhiteSpace(logResult) ||logResult.Length!=16)
                        {
                            File.AppendAllText(filePath, logResult + Environment.NewLine);
                            await Task.Delay(20);
                            continue;
                        }

                        // Log Parser - Convert logIndex Result to CSV line
                        UInt32 m_timestamp= ErrorLogHelper.GetTimestemp(logResult);
                        string m_timstampString= m_timestamp.ToString();
                        string m_errorMsg= ErrorLogHelper.GetErorrMsg(logResult);
                        string m_module= ErrorLogHelper.GetModule(logResult);
                        string m_information= ErrorLogHelper.GetInformation(logResult);
                        // Field order matches the header: timestamp, error code, module,
                        // information.
                        var csvLine = ErrorLogHelper.LineofLog( m_timstampString, m_errorMsg , m_module, m_information);

                        File.AppendAllText(filePath, csvLine + Environment.NewLine);
                        await Task.Delay(20);
                    }
                }
                catch (Exception ex)
                {
                    var deviceModel = discoveredDevices[i].Variable.Model;
                    var deviceSerialNo = discoveredDevices[i].Variable.SerialNo;
                    var msg = $"{deviceModel}, {deviceSerialNo}, {ex.Message}{Environment.NewLine}";
                }
            }
        }
        catch
        {

        }finally
        {
            ErrorLogBVisble = false;
            ErrorLogVisble = true;
            ErrorlogClosePageEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task GotoMain()
    {
        var selectedIndexOfDevice = _autoScanningPage.Get_DeviceSelected_Ckb();
        var device_UUID = _autoScanningPage.Get_DeviceUUID();

        // Count selected devices that are not yet in the site
        int selectDevice_Count = 0;
        // Counts only selected indexes whose UUID is not already among the site's docks. An index
        // that throws, for example because the UUID list is shorter than the selection list, is
        // skipped and not counted.
        for (int i = 0; i < selectedIndexOfDevice.Count; i++)
        {
            try
            {
                if (selectedIndexOfDevice[i] == true)
                {
                    var dock = SmartDockSDK.Instance.DockNaviSite?.Docks.FirstOrDefault(d => d.UUID == device_UUID[i]);

                    if (dock != null)
                    {
                        continue;
                    }
                    else
                    {
                        selectDevice_Count++;
                    }
                }
            }
            catch
            {
                continue;
            }
        }

        // "Stay on This Page" returns true and aborts. The other choice continues with the add
        // even though nothing is selected.
        if (selectedIndexOfDevice.Count== 0 || selectedIndexOfDevice.Any(x => x == true) == false)
        {
            var result = await Shell.Current.CurrentPage.DisplayAlert("", "You have not selected a device. Do you want to continue to the device page?", "Stay on This Page", "Enter Device Page");
            if(result)
            {
                return;
            }
        }

        // The limit applies to the site's existing docks plus the selected units not yet in the
        // site. For example, capacity 10 with 8 docks and 3 new units gives 11 > 10, so adding is
        // blocked. If DockNaviSite is null the nullable sum is null and the comparison is false,
        // so this check does not stop the add.
        if ((selectDevice_Count + SmartDockSDK.Instance.DockNaviSite?.Docks.Count)> RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity)
        {
            await Shell.Current.CurrentPage.DisplayAlert("Warning", "Exceeded the device capacity. The licensed device capacity is " + RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString() + ".\r\n\r\n" +
                "    Device quantity in database: " + SmartDockSDK.Instance.DockNaviSite?.Docks.Count + "\r\n" +
                "    Quantity of devices to be added: " + selectedIndexOfDevice.Count(b=>b==true).ToString(), "OK");
            return;
        }

        DateTime dateTime = DateTime.Now;
        float sec = 0.5f;
        if (!onlyOneBuildAPIandMQTT) sec = 0.5f;
        int delay = 20;

        // Same fade as after adding: 25 steps of 20 ms, capped at 1.5 s.
        float scale = 1f / (sec / (delay / 1000f));
        for (float i = 1; i >= 0; i -= scale)
        {
            if ((DateTime.Now - dateTime).TotalSeconds > sec + 1)
            {
                LeavePageOpacity = 0;
                break;
            }
            LeavePageOpacity = i - 0.05f < 0 ? 0 : i - 0.05f;
            await Task.Delay(delay);
        }

        dateTime = DateTime.Now;
        bool isException = true;
        try
        {
            // Set before adding starts, so the flag is true even if StartAddDeviceAsync throws.
            onlyOneBuildAPIandMQTT = true;
            isException = false;

            await StartAddDeviceAsync(selectedIndexOfDevice);
        }
        catch (Exception ex)
        {
            await Shell.Current.CurrentPage.DisplayAlert("Login Failure", ex.Message, "Confirm");
            isException = true;
        }
        finally
        {
            if (isException)
            {
                // On failure, navigation home waits until at least 1 s has passed since the add
                // started. On success it waits until 2 s (LAUNCH_DELAY_MILLIS) have passed. For
                // example, an add that takes 1.2 s then waits 0.8 s more.
                int delay1 = 1000 - (int)DateTime.Now.Subtract(dateTime).TotalMilliseconds;
                if (delay1 > 0)
                {
                    await Task.Delay(delay1);
                }
                // Navigation happens through a message; this view model does not navigate
                // directly.
                Microsoft.Maui.Controls.MessagingCenter.Send<AutoScanningViewModel>(this, "NavigateToHome");
            }
            else
            {
                int delay1 = LAUNCH_DELAY_MILLIS - (int)DateTime.Now.Subtract(dateTime).TotalMilliseconds;
                if (delay1 > 0)
                {
                    await Task.Delay(Math.Min(delay1, LAUNCH_DELAY_MILLIS));
                }

                MessagingCenter.Send<AutoScanningViewModel>(this, "NavigateToHome");
            }
        }
    }

    private const int LAUNCH_DELAY_MILLIS = 2000;

    public Func<object, EventArgs, Task>? ErrorlogPopPageEvent;
    public event EventHandler? ErrorlogClosePageEvent;

    // -------------------------- Field --------------------------
    AutoScanningPage _autoScanningPage;
}
