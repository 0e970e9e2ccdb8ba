using System.Collections.ObjectModel;
using System.IO.Compression;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web.Services;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockShared;
using SmartDockShared.Models;
using ZallaTia.Controllers;
using ZallaTia.Models;
using ZallaTia.Services;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

/// <summary>
/// The firmware page's jobs: the package list (add, delete, memo), one-click and custom upgrade,
/// the progress and result of each dock's row, the history and the Expo API hooks.
/// </summary>
public partial class FWUpgradeViewModel
{
    /// <summary>
    /// The firmware packages of FW_File, one group per model.
    /// </summary>
    public ObservableCollection<FW_Manage_UI_Ver2> FW_Manage_UI_List { get; } = new ObservableCollection<FW_Manage_UI_Ver2>();

    [ObservableProperty]
    private float leavePageOpacity = 1.0f;
    [ObservableProperty]
    private bool pageButtonVisble = true;
    [ObservableProperty]
    private bool dashboard_IsVisible;
    [ObservableProperty]
    private bool oSD_IsVisible;
    [ObservableProperty]
    private Color nonSeleceFontColor;
    [ObservableProperty]
    private Color custUpdateBackColor;
    [ObservableProperty]
    private Color custUpdateFontColor;

    private DateTime DateTime_Loaded;
    private bool gotoAsyncing = false;
    /// <summary>
    /// Checks the running rows' phases once a second while any upgrade runs.
    /// </summary>
    private IDispatcherTimer FWUpgradeTimer;

    /// <summary>
    /// The rest of the constructor: page state, history, packages and the subscriptions.
    /// </summary>
    private void Initial()
    {
        Dashboard_IsVisible = SimulationDatabase.DashboardEnable;
        OSD_IsVisible = SimulationDatabase.OSDEnable;
        BrandManager.Get_FirmwarePage_Param(out string nonSelect, out string custBack, out string custFont);
        NonSeleceFontColor = Color.FromArgb(nonSelect);
        CustUpdateBackColor = Color.FromArgb(custBack);
        CustUpdateFontColor = Color.FromArgb(custFont);

        LoadHistory();
        RefreshPackets();

        FWUpgradeTimer = Application.Current.Dispatcher.CreateTimer();
        FWUpgradeTimer.Interval = TimeSpan.FromSeconds(1);
        FWUpgradeTimer.Tick += (s, e) => CheckTasks();

        Server_Simple_Samples.RecieveEventSDKHandler += Server_Simple_Samples_RecieveEventSDKHandler;
        Server_Simple_Samples.RecieveVersionEventHandler1 += Server_Simple_Samples_RecieveVersionEventHandler1;
        FirmwareUptoDateController.OnFirmwareUpgrade += FirmwareUptoDateController_OnFirmwareUpgrade;
        FirmwareUpdateStatusController.OnGetFirmwareUpdateStatus += FirmwareUpdateStatusController_OnGetFirmwareUpdateStatus;
    }

    /// <summary>
    /// The page disposes its view model when unloaded (MauiProgram.AddPage); the shared instance
    /// lives on, as the other view models read it and upgrades run on while other pages show.
    /// </summary>
    public override void Dispose()
    {
        if (this == App.FWUpgradeViewModel1) return;
        Server_Simple_Samples.RecieveEventSDKHandler -= Server_Simple_Samples_RecieveEventSDKHandler;
        Server_Simple_Samples.RecieveVersionEventHandler1 -= Server_Simple_Samples_RecieveVersionEventHandler1;
        FirmwareUptoDateController.OnFirmwareUpgrade -= FirmwareUptoDateController_OnFirmwareUpgrade;
        FirmwareUpdateStatusController.OnGetFirmwareUpdateStatus -= FirmwareUpdateStatusController_OnGetFirmwareUpdateStatus;
        FWUpgradeTimer?.Stop();
        base.Dispose();
    }

    /// <summary>
    /// Called by the page when it is shown: the docks' versions may have changed since.
    /// </summary>
    public void Loaded()
    {
        LeavePageOpacity = 1.0f;
        PageButtonVisble = true;
        DateTime_Loaded = DateTime.Now;
        RefreshPackets();
    }

    #region Packages

    /// <summary>
    /// Rebuilds the package list from the catalogue: per model its versions, newest first, each with
    /// the number of docks that run it, and the share of the model's docks on the latest version.
    /// </summary>
    public void RefreshPackets()
    {
        List<Dock> docks = SmartDockSDK.Instance?.DockNaviSite?.Docks?.ToList() ?? new List<Dock>();
        FW_Manage_UI_List.Clear();
        foreach (var group in FirmwareurlsService.Firmwareurls1.content.GroupBy(f => f.name).OrderBy(g => g.Key))
        {
            List<Dock> modelDocks = docks.Where(d => DeviceModelHelper.Get_DeviceModelRealName(d.Model) == group.Key).ToList();
            int latest = FirmwareurlsService.Get_LatestVersionOfFirmware_Int(group.Key);
            FW_Manage_UI_Ver2 model = new FW_Manage_UI_Ver2 { Model = group.Key, NumberOfVersion = group.Count() };
            model.PercentageOfUpToUpdate = modelDocks.Count == 0 ? "-"
                : $"{modelDocks.Count(d => FirmwareurlsService.Get_VersionValue(d.FirmwareMainVer) >= latest) * 100 / modelDocks.Count}%";
            foreach (FirmZIP firmZIP in group.OrderByDescending(f => FirmwareurlsService.Get_VersionValue(f.version)))
            {
                model.Packets.Add(new FW_Manage_UI_Packet
                {
                    Model = firmZIP.name,
                    Version = firmZIP.version,
                    Upload_Time = firmZIP.Date ?? "",
                    Content = string.Join(", ", firmZIP.firmlets.Select(f => f.name + " " + f.version)),
                    Memo = firmZIP.desc ?? "",
                    NumberOfDevice = modelDocks.Count(d => FirmwareurlsService.Get_VersionValue(d.FirmwareMainVer) == FirmwareurlsService.Get_VersionValue(firmZIP.version)),
                });
            }
            FW_Manage_UI_List.Add(model);
        }
    }

    /// <summary>
    /// Adds a package: the chosen "&lt;Model&gt;_&lt;Version&gt;.zip" is unpacked into FW_File under its
    /// name and the catalogue is read again; a package the catalogue refuses is taken out again.
    /// </summary>
    [RelayCommand]
    private async Task AddFWPacketAsync()
    {
        FileResult? file = await CrossPlatformFilePicker.PickFileAsync(new PickOptions
        {
            PickerTitle = "Select a firmware package (.zip)",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".zip" } },
                { DevicePlatform.MacCatalyst, new[] { "public.zip-archive" } },
            }),
        });
        if (file == null) return;

        string name = Path.GetFileNameWithoutExtension(file.FullPath);
        string folder = Path.Combine(SimulationDatabase.DB_FWFile_Path, name);
        if (Directory.Exists(folder))
        {
            await Shell.Current.CurrentPage.DisplayAlert("", $"The firmware package {name} already exists.", App.LocManager["WelcomPage_OK"]);
            return;
        }
        try
        {
            ZipFile.ExtractToDirectory(file.FullPath, folder);
        }
        catch (Exception ex)
        {
            SimulationDatabase.Delet_FW_Folder(name);
            await Shell.Current.CurrentPage.DisplayAlert("", $"The firmware package could not be read. {ex.Message}", App.LocManager["WelcomPage_OK"]);
            return;
        }
        SimulationDatabase.Initial_FW_URLs();
        string id = SimulationDatabase.Get_Guid_From_ZIP_Name(name);
        if (!FirmwareurlsService.Firmwareurls1.content.Any(f => f.id == id))
        {
            CloseFWFiles(name);
            SimulationDatabase.Delet_FW_Folder(name);
            SimulationDatabase.Initial_FW_URLs();
            await Shell.Current.CurrentPage.DisplayAlert("", $"{name} is not a firmware package.", App.LocManager["WelcomPage_OK"]);
        }
        RefreshPackets();
    }

    /// <summary>
    /// Deletes the checked packages, once confirmed, from FW_File and the catalogue.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFWPacketAsync()
    {
        List<FW_Manage_UI_Packet> selected = FW_Manage_UI_List.SelectMany(m => m.Packets).Where(p => p.IsSelected == true).ToList();
        if (selected.Count == 0)
        {
            await Shell.Current.CurrentPage.DisplayAlert("", "Please select a firmware package.", App.LocManager["WelcomPage_OK"]);
            return;
        }
        if (!await Shell.Current.CurrentPage.DisplayAlert("", $"Delete {string.Join(", ", selected.Select(p => p.Model + "_" + p.Version))}?", App.LocManager["WelcomPage_OK"], App.LocManager["StartPage_Cancel"]))
        {
            return;
        }
        foreach (FW_Manage_UI_Packet packet in selected)
        {
            CloseFWFiles(packet.Model + "_" + packet.Version);
            SimulationDatabase.Delet_FW_Folder(packet.Model + "_" + packet.Version);
        }
        SimulationDatabase.Initial_FW_URLs();
        RefreshPackets();
    }

    /// <summary>
    /// The fss server keeps each package file open; a folder's files are closed before it is deleted.
    /// </summary>
    private static void CloseFWFiles(string folderName)
    {
        string folder = Path.Combine(SimulationDatabase.DB_FWFile_Path, folderName) + Path.DirectorySeparatorChar;
        foreach (var reader in SimulationDatabase.FSS_Controller_Reader.Where(r => r.Value.StartsWith(folder)).ToList())
        {
            reader.Key.Dispose();
            SimulationDatabase.FSS_Controller_Reader.Remove(reader.Key);
        }
    }

    [RelayCommand]
    private void EditMemo(FW_Manage_UI_Packet packet)
    {
        packet.Memo_Label_Visble = false;
        packet.Memo_Entry_Visble = true;
    }

    /// <summary>
    /// Writes the memo into the package's version.json and the catalogue.
    /// </summary>
    [RelayCommand]
    private async Task SaveMemoAsync(FW_Manage_UI_Packet packet)
    {
        try
        {
            SimulationDatabase.Save_FW_URL_Desc_Json(packet.Version, packet.Model, packet.Memo);
            foreach (FirmZIP firmZIP in FirmwareurlsService.Firmwareurls1.content.Where(f => f.name == packet.Model && f.version == packet.Version))
            {
                firmZIP.desc = packet.Memo;
            }
        }
        catch (Exception ex)
        {
            await Shell.Current.CurrentPage.DisplayAlert("", $"The memo could not be saved. {ex.Message}", App.LocManager["WelcomPage_OK"]);
        }
        packet.Memo_Entry_Visble = false;
        packet.Memo_Label_Visble = true;
    }

    #endregion

    #region Upgrades

    /// <summary>
    /// The online docks whose model has a package newer than their firmware (or whose version is
    /// unknown), as CustomUpgradeViewModel marks them upgradable, leaving out docks being upgraded.
    /// </summary>
    private List<Dock> UpgradableDocks()
    {
        List<string> upgrading = RunningRows().Select(r => r.DockUUID).ToList();
        return (SmartDockSDK.Instance?.DockNaviSite?.Docks?.ToList() ?? new List<Dock>()).Where(dock =>
        {
            int latest = FirmwareurlsService.Get_LatestVersionOfFirmware_Int(DeviceModelHelper.Get_DeviceModelRealName(dock.Model));
            int version = FirmwareurlsService.Get_VersionValue(dock.FirmwareMainVer);
            return dock.MQTTStatus == false && !upgrading.Contains(dock.UUID) && latest > 0 && (version <= 0 || version < latest);
        }).ToList();
    }

    private IEnumerable<FW_Upgeade_UI> RunningRows() =>
        Task_FW_UpdatesShowOnUI.Where(t => !t.isHistoryData).SelectMany(t => t.FW_Upgeade_UI_List).Where(r => r.DL_Status1 != FW_Upgeade_UI.DL_Status.Phase_0);

    /// <summary>
    /// Upgrades every upgradable online dock to its model's latest package, silent mode asked first.
    /// </summary>
    [RelayCommand]
    private async Task OneClickUpgradeAsync()
    {
        if (UpgradableDocks().Count == 0)
        {
            await Shell.Current.CurrentPage.DisplayAlert("", "No online device needs an upgrade.", App.LocManager["WelcomPage_OK"]);
            return;
        }
        // [OK pressed, silent mode on]; a tap outside gives null.
        if (await Shell.Current.CurrentPage.ShowPopupAsync(new SilentModeSelect()) is List<bool> result && result[0])
        {
            await OneClickAsync(result[1]);
        }
    }

    /// <summary>
    /// One task per model, to its latest package. False when no dock needed an upgrade.
    /// </summary>
    private async Task<bool> OneClickAsync(bool silentMode)
    {
        bool started = false;
        foreach (var model in UpgradableDocks().GroupBy(d => DeviceModelHelper.Get_DeviceModelRealName(d.Model)))
        {
            started |= await StartUpgradeAsync(FirmwareurlsService.Get_LatestVersionOfFirmware(model.Key), model.ToList(), silentMode);
        }
        return started;
    }

    /// <summary>
    /// Opens the custom upgrade popup: from the page's button, a model's row or a package's row.
    /// </summary>
    [RelayCommand]
    private async Task CustomUpgradeAsync(object param)
    {
        Popup popup = param switch
        {
            FW_Manage_UI_Packet packet => new CustomUpgrade(packet),
            FW_Manage_UI_Ver2 model => new CustomUpgrade(model),
            _ => new CustomUpgrade(),
        };
        if (await Shell.Current.CurrentPage.ShowPopupAsync(popup) is CustomUpgradeClass result && result.DeviceModel != DeviceModel.NotDefine)
        {
            await StartUpgradeAsync(result.Upgrade_Version, result.Docks, result.Silent_Mode);
        }
    }

    /// <summary>
    /// Starts one task: an upgrade record (the package to fetch) for the REST server, one row per
    /// dock waiting for its first progress report, the history saved, then the command sent once
    /// per uplink group. fwVersion is "&lt;Model&gt;_&lt;Version&gt;".
    /// </summary>
    private async Task<bool> StartUpgradeAsync(string fwVersion, List<Dock> docks, bool silentMode)
    {
        FirmZIP firmZIP = FirmwareurlsService.Firmwareurls1.content.FirstOrDefault(f => f.name + "_" + f.version == fwVersion);
        if (firmZIP == null || docks == null || docks.Count == 0) return false;

        Schedule schedule = new Schedule { id = Guid.NewGuid().ToString(), firmwareID = firmZIP.id };
        FWUpgradesService.FWUpgradeses.content.Add(schedule);

        string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        List<FW_Upgeade_UI> rows = docks.Select(dock => new FW_Upgeade_UI
        {
            DeviceName = dock.Name,
            FW_Version = fwVersion,
            Time = time,
            DockUUID = dock.UUID,
            UpLinkGroupID = dock.UplinkGroupID,
            SiteID = dock.SiteID,
            FirmwareUpgradeID = schedule.id,
            SilentMode = silentMode,
            DL_Status1 = FW_Upgeade_UI.DL_Status.Phase_0p5,
            P1andP2Counter = DateTime.Now,
            Status = FW_Upgeade_UI.P1Word,
            ProgreesColor = DevicesViewModel.Get_Resources_Color("Primary500"),
        }).ToList();
        Task_of_FWUG task = new Task_of_FWUG(rows);
        task.Refresh_UI();
        Task_FW_UpdatesShowOnUI.Insert(0, task);
        SaveHistory();
        FWUpgradeTimer.Start();

        List<Trigger_DL_Data> triggers = rows.Select(r => new Trigger_DL_Data { Schedule_ID = r.FirmwareUpgradeID, UplinkGroupID = r.UpLinkGroupID, SiteID = r.SiteID })
            .DistinctBy(t => t.UplinkGroupID).ToList();
        foreach (Trigger_DL_Data trigger in triggers)
        {
            try
            {
                await SmartDockSDK.Instance.Trigger_Firmware_DownloadAsync(trigger.Schedule_ID, trigger.UplinkGroupID, trigger.SiteID, silentMode);
            }
            catch (Exception ex)
            {
                // The dock's row then ends by the download timeout.
                System.Diagnostics.Debug.WriteLine($"Firmware trigger failed: {ex.Message}");
            }
        }
        return true;
    }

    /// <summary>
    /// Progress and result reports, which the broker hands on as topics it does not handle itself:
    /// &lt;root&gt;/sites/{site}/uplinkgroups/{group}/dt/otaprogress (OTAProgressReport, progress in percent)
    /// and .../dt/otaresult (OTAProgressResult, code 0 when the package is in place).
    /// </summary>
    private void Server_Simple_Samples_RecieveEventSDKHandler(string topic, string payload)
    {
        try
        {
            if (topic.EndsWith("/dt/otaprogress"))
            {
                OTAProgressReport report = JsonConvert.DeserializeObject<OTAProgressReport>(payload);
                MainThread.BeginInvokeOnMainThread(() => OnProgress(topic, report));
            }
            else if (topic.EndsWith("/dt/otaresult"))
            {
                OTAProgressResult result = JsonConvert.DeserializeObject<OTAProgressResult>(payload);
                MainThread.BeginInvokeOnMainThread(() => OnResult(topic, result));
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Firmware report not read: {ex.Message}");
        }
    }

    /// <summary>
    /// The running row of the dock on this topic's uplink group, for this upgrade record.
    /// </summary>
    private (Task_of_FWUG task, FW_Upgeade_UI row) FindRow(string topic, string fwUpgradeID)
    {
        foreach (Task_of_FWUG task in Task_FW_UpdatesShowOnUI.Where(t => !t.isHistoryData))
        {
            FW_Upgeade_UI row = task.FW_Upgeade_UI_List.FirstOrDefault(r => r.FirmwareUpgradeID == fwUpgradeID
                && !string.IsNullOrEmpty(r.UpLinkGroupID) && topic.Contains("/uplinkgroups/" + r.UpLinkGroupID + "/"));
            if (row != null) return (task, row);
        }
        return (null, null);
    }

    private void OnProgress(string topic, OTAProgressReport report)
    {
        var (task, row) = FindRow(topic, report?.fwUpgradeID);
        if (row == null || (row.DL_Status1 != FW_Upgeade_UI.DL_Status.Phase_0p5 && row.DL_Status1 != FW_Upgeade_UI.DL_Status.Phase_1)) return;
        // The download time counts from the first report.
        if (row.FirstTime_Phase1)
        {
            row.FirstTime_Phase1 = false;
            row.P1andP2Counter = DateTime.Now;
            SetPhase(row, FW_Upgeade_UI.DL_Status.Phase_1);
        }
        row.Progress = Math.Clamp(report.progress / 100f, 0f, 1f);
        row.Status = $"{FW_Upgeade_UI.P1Word} {report.progress:0}%";
        task.Refresh_UI();
    }

    /// <summary>
    /// Code 0: the package is in place and the dock upgrades (a silent-mode dock once its user has
    /// gone), until it reports the new version. Any other code fails the row.
    /// </summary>
    private void OnResult(string topic, OTAProgressResult result)
    {
        var (task, row) = FindRow(topic, result?.fwUpgradeID);
        if (row == null || (row.DL_Status1 != FW_Upgeade_UI.DL_Status.Phase_0p5 && row.DL_Status1 != FW_Upgeade_UI.DL_Status.Phase_1)) return;
        if (result.code == 0)
        {
            row.P1andP2Counter = DateTime.Now;
            row.Progress = 1f;
            row.Status = row.SilentMode ? FW_Upgeade_UI.P2Word2 : FW_Upgeade_UI.P2Word1;
            SetPhase(row, FW_Upgeade_UI.DL_Status.Phase_2);
            CheckTasks();
        }
        else
        {
            Finish(task, row, FW_Upgeade_UI.FailWord);
        }
    }

    /// <summary>
    /// A version report stores the dock's version before this runs (debounced: one call may stand
    /// for several docks), so every upgrading row is checked.
    /// </summary>
    private void Server_Simple_Samples_RecieveVersionEventHandler1(string topic, string payload, string modelName)
    {
        MainThread.BeginInvokeOnMainThread(CheckTasks);
    }

    /// <summary>
    /// Each second while upgrades run: an upgrading row whose dock now has the package's version
    /// succeeded; a row past its phase's time ends with that phase's timeout word.
    /// </summary>
    private void CheckTasks()
    {
        foreach (Task_of_FWUG task in Task_FW_UpdatesShowOnUI.Where(t => !t.isHistoryData).ToList())
        {
            foreach (FW_Upgeade_UI row in task.FW_Upgeade_UI_List)
            {
                double seconds = (DateTime.Now - row.P1andP2Counter).TotalSeconds;
                switch (row.DL_Status1)
                {
                    case FW_Upgeade_UI.DL_Status.Phase_0p5:
                        if (seconds > row.P0p5_Timeout) Finish(task, row, FW_Upgeade_UI.BeforeP1Timeout);
                        break;
                    case FW_Upgeade_UI.DL_Status.Phase_1:
                        if (seconds > row.P1_Timeout) Finish(task, row, FW_Upgeade_UI.P1Timeout);
                        break;
                    case FW_Upgeade_UI.DL_Status.Phase_2:
                        Dock dock = SmartDockSDK.Instance.DockNaviSite.Docks.FirstOrDefault(d => d.UUID == row.DockUUID);
                        int version = FirmwareurlsService.Get_VersionValue(dock?.FirmwareMainVer);
                        if (version > 0 && version == FirmwareurlsService.Get_VersionValue(row.UpgradeVersion)) Finish(task, row, FW_Upgeade_UI.SuccessWord);
                        else if (seconds > row.P2_Timeout) Finish(task, row, FW_Upgeade_UI.P2Timeout);
                        break;
                }
            }
        }
        if (!RunningRows().Any())
        {
            FWUpgradeTimer.Stop();
        }
    }

    /// <summary>
    /// A row ends (Phase_0) with its result word; the task's summary follows, and a task that has
    /// ended is saved to the history.
    /// </summary>
    private void Finish(Task_of_FWUG task, FW_Upgeade_UI row, string word)
    {
        row.Status = word;
        SetPhase(row, FW_Upgeade_UI.DL_Status.Phase_0);
        task.Refresh_UI();
        if (task.FW_Upgeade_UI_List.All(r => r.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_0))
        {
            SaveHistory();
            RefreshPackets();
        }
    }

    /// <summary>
    /// The row's bar and colour are read from its phase and status; assigning them announces them.
    /// </summary>
    private static void SetPhase(FW_Upgeade_UI row, FW_Upgeade_UI.DL_Status phase)
    {
        row.DL_Status1 = phase;
        row.ProgressBarVisble = row.ProgressBarVisble;
        row.StatusColor = row.StatusColor;
    }

    #endregion

    #region History

    /// <summary>
    /// The tasks as UpgradeHistory.json holds them (read back by the dashboard): a JSON list of
    /// Task_of_FWUG, AES-ECB with TheKey, then Base64.
    /// </summary>
    private void SaveHistory()
    {
        try
        {
            string json = JsonConvert.SerializeObject(Task_FW_UpdatesShowOnUI.ToList(), Formatting.Indented);
            File.WriteAllText(SimulationDatabase.DB_FWHistory_Path, Convert.ToBase64String(AES_ECB_Manager.Encrypt(json, AES_ECB_Manager.TheKey)));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Firmware history not saved: {ex.Message}");
        }
    }

    /// <summary>
    /// The saved tasks come back as history: shown, never run again.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            string saved = File.ReadAllText(SimulationDatabase.DB_FWHistory_Path);
            if (string.IsNullOrWhiteSpace(saved)) return;
            List<Task_of_FWUG> tasks = JsonConvert.DeserializeObject<List<Task_of_FWUG>>(AES_ECB_Manager.Decrypt(Convert.FromBase64String(saved), AES_ECB_Manager.TheKey));
            foreach (Task_of_FWUG task in tasks ?? new List<Task_of_FWUG>())
            {
                task.isHistoryData = true;
                task.ProgressBarVisble = false;
                Task_FW_UpdatesShowOnUI.Add(task);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Firmware history not read: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ViewDetailAsync(Task_of_FWUG task)
    {
        await Shell.Current.CurrentPage.ShowPopupAsync(new FWUDDetailPage(task));
    }

    /// <summary>
    /// The history as CSV: folder, then file name.
    /// </summary>
    [RelayCommand]
    private async Task ExportHistoryAsync()
    {
        string? folder = await CrossPlatformFilePicker.PickFolderAsync();
        if (string.IsNullOrEmpty(folder)) return;
        string? fileName = await Shell.Current.CurrentPage.DisplayPromptAsync(App.LocManager["DevicePage_FileName"], null, App.LocManager["DevicePage_Save"], App.LocManager["StartPage_Cancel"]);
        if (string.IsNullOrEmpty(fileName)) return;
        try
        {
            string path = Path.Combine(folder, fileName + ".csv");
            File.WriteAllText(path, ExportFWUpgradeHistoryToCSV.WriteToCSVFilePrepare(Task_FW_UpdatesShowOnUI.ToList()));
            await Shell.Current.CurrentPage.DisplayAlert("", App.LocManager["DevicePage_ExportSuccessMessage"] + path, App.LocManager["WelcomPage_OK"]);
        }
        catch (Exception ex)
        {
            await Shell.Current.CurrentPage.DisplayAlert("", ex.Message, App.LocManager["WelcomPage_OK"]);
        }
    }

    #endregion

    #region Expo API

    /// <summary>
    /// POST /FirmwareUptoDate: a one-click upgrade with the given silent mode.
    /// </summary>
    private async Task<string> FirmwareUptoDateController_OnFirmwareUpgrade(bool silentMode)
    {
        bool started = await MainThread.InvokeOnMainThreadAsync(() => OneClickAsync(silentMode));
        return started ? "ok" : "no_device_to_upgrade";
    }

    /// <summary>
    /// GET /FirmwareUpdateStatus: each dock's latest row (dock id, progress, status).
    /// </summary>
    private List<FirmwareUpdateStatusController.FWUpdateStatusDto> FirmwareUpdateStatusController_OnGetFirmwareUpdateStatus()
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            List<Dock> docks = SmartDockSDK.Instance.DockNaviSite.Docks.ToList();
            return Task_FW_UpdatesShowOnUI.SelectMany(t => t.FW_Upgeade_UI_List)
                .Where(r => docks.Any(d => d.UUID == r.DockUUID))
                .DistinctBy(r => r.DockUUID)
                .Select(r => new FirmwareUpdateStatusController.FWUpdateStatusDto
                {
                    id = docks.First(d => d.UUID == r.DockUUID).Id,
                    progress = r.Progress,
                    status = r.Status,
                }).ToList();
        }).GetAwaiter().GetResult();
    }

    #endregion

    #region Navigation

    [RelayCommand]
    private Task GotoDevicePageAsync() => GotoAsync("NavigateToHome");

    [RelayCommand]
    private Task GotoDashboardAsync() => GotoAsync("NavigateToDashboard");

    [RelayCommand]
    private Task GotoSettingPageAsync() => GotoAsync("NavigateToSettingPage");

    [RelayCommand]
    private Task GotoOSDPageAsync() => GotoAsync("NavigateToOSDPage");

    /// <summary>
    /// As the other pages' tabs: taps within 0.1 s of the page load are ignored, the page fades out,
    /// then the page (FWUpgradePage) navigates on the message.
    /// </summary>
    private async Task GotoAsync(string message)
    {
        if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1) return;
        if (gotoAsyncing) return;
        gotoAsyncing = true;

        PageButtonVisble = false;
        await DisappearPage();
        gotoAsyncing = false;
        try
        {
            MessagingCenter.Send(this, message);
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current.CurrentPage.DisplayAlert("Navigation Error!", ex.Message, "OK"));
        }
    }

    private async Task DisappearPage()
    {
        // About eight 20 ms steps fade the page out.
        for (float i = 1.0f; i >= 0.0f; i -= 0.134f)
        {
            float val = Math.Max(0, i - 0.05f);
            MainThread.BeginInvokeOnMainThread(() => LeavePageOpacity = val);
            await Task.Delay(20);
        }
        await Task.Delay(10);
    }

    #endregion
}
