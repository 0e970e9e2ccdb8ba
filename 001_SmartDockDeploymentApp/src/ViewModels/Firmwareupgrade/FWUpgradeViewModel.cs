using CommunityToolkit.Mvvm.ComponentModel;
using SmartDockShared.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

/// <summary>
/// The firmware upgrade page's view model. App.FWUpgradeViewModel1 is the instance the other view
/// models read: its task list tells them whether an upgrade is running.
/// </summary>
public partial class FWUpgradeViewModel : AuthorizedBaseViewModel
{
    /// <summary>
    /// The upgrade tasks shown on the page, running ones and history (isHistoryData).
    /// </summary>
    public ObservableCollection<Task_of_FWUG> Task_FW_UpdatesShowOnUI { get; } = new ObservableCollection<Task_of_FWUG>();

    public FWUpgradeViewModel()
    {
        Language_Initial();
        Initial();
    }

    /// <summary>
    /// Reads the row status words of the current language. The English and French copies let
    /// FW_Upgeade_UI.RefreshStatus swap the words already written into a row's status; a culture
    /// with no strings gives its keys, which match no English word.
    /// </summary>
    public void Language_Initial()
    {
        var en = new LocalizationManager();
        en.LoadCulture("en-US");
        var fr = new LocalizationManager();
        fr.LoadCulture("fr-FR");
        FW_Upgeade_UI.SuccessWord_En = en["FirmwarePage_Succeeded"];
        FW_Upgeade_UI.FailWord_En = en["FirmwarePage_Failed"];
        FW_Upgeade_UI.BeforeP1Timeout_En = en["FirmwarePage_BeforeDownloadTimeout"];
        FW_Upgeade_UI.P1Timeout_En = en["FirmwarePage_DownloadTimeout"];
        FW_Upgeade_UI.P2Timeout_En = en["FirmwarePage_UpgradeTimeout"];
        FW_Upgeade_UI.SuccessWord_Fr = fr["FirmwarePage_Succeeded"];
        FW_Upgeade_UI.FailWord_Fr = fr["FirmwarePage_Failed"];
        FW_Upgeade_UI.BeforeP1Timeout_Fr = fr["FirmwarePage_BeforeDownloadTimeout"];
        FW_Upgeade_UI.P1Timeout_Fr = fr["FirmwarePage_DownloadTimeout"];
        FW_Upgeade_UI.P2Timeout_Fr = fr["FirmwarePage_UpgradeTimeout"];
        FW_Upgeade_UI.SuccessWord = App.LocManager["FirmwarePage_Succeeded"];
        FW_Upgeade_UI.FailWord = App.LocManager["FirmwarePage_Failed"];
        FW_Upgeade_UI.BeforeP1Timeout = App.LocManager["FirmwarePage_BeforeDownloadTimeout"];
        FW_Upgeade_UI.P1Timeout = App.LocManager["FirmwarePage_DownloadTimeout"];
        FW_Upgeade_UI.P2Timeout = App.LocManager["FirmwarePage_UpgradeTimeout"];
        FW_Upgeade_UI.P1Word = App.LocManager["FirmwarePage_Downloading"];
        FW_Upgeade_UI.P2Word1 = App.LocManager["FirmwarePage_Upgrading"];
        FW_Upgeade_UI.P2Word2 = App.LocManager["FirmwarePage_WaitingForUpgrade"];
    }

    /// <summary>
    /// After a language switch: translates every row's status and rebuilds each task's summary.
    /// </summary>
    public void RefreshLanguageOfXAMLCS()
    {
        foreach (var task in Task_FW_UpdatesShowOnUI)
        {
            foreach (var row in task.FW_Upgeade_UI_List)
            {
                row.RefreshStatus();
            }
            task.Refresh_UI_For_Language();
        }
    }
}

/// <summary>
/// Pairs one device model with the upgrade rows for that model.
/// </summary>
public class Model_FW_Upgeade_UI
{
    public DeviceModel Model { get; set; }
    public List<FW_Upgeade_UI> FW_Upgeade_UI_List { get; set; } = new List<FW_Upgeade_UI>();
}

/// <summary>
/// One upgrade task covering several devices. Its Status, Progress and tooltip summarise the
/// per-device rows.
/// </summary>
public class Task_of_FWUG : ObservableObject
{
    /// <summary>
    /// When this is set, Refresh_UI leaves the task unchanged. Refresh_UI_For_Language still
    /// recomputes it.
    /// </summary>
    public bool isHistoryData = false;
    public string Time { get; set; }
    public string FW_Version { get; set; }
    public string DeviceNumber { get; set; }
    public string Img_Btn_View_IMG { get; set; }
    public string Status
    {
        get => status;
        set
        {
            // StatusToolTip is computed, so each of these setters re-announces it and a bound
            // tooltip is read again after Refresh_UI.
            if (SetProperty(ref status, value))
            {
                OnPropertyChanged(nameof(StatusToolTip));
            }
        }
    }
    string status = "";
    public float Progress
    {
        get => progress;
        set
        {
            if (SetProperty(ref progress, value))
            {
                OnPropertyChanged(nameof(StatusToolTip));
            }
        }
    }
    float progress = 0f;
    public int Downloading
    {
        get => downloading;
        set
        {
            if (SetProperty(ref downloading, value))
            {
                OnPropertyChanged(nameof(StatusToolTip));
            }
        }
    }
    int downloading = 0;
    public int Upgrading
    {
        get => upgrading;
        set
        {
            if (SetProperty(ref upgrading, value))
            {
                OnPropertyChanged(nameof(StatusToolTip));
            }
        }
    }
    int upgrading = 0;
    public string StatusToolTip
    {
        get
        {
            // A task with no devices gives an empty tooltip.
            if (FW_Upgeade_UI_List == null || FW_Upgeade_UI_List.Count == 0) return "";
            // While any device is outside Phase_0 the task counts as running and the tooltip shows
            // live counts. Once all devices are in Phase_0 it shows final results.
            if (!FW_Upgeade_UI_List.All(ui => ui.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_0))
            {
                int SuccessCount_tool = 0;
                int TransferringCount_tool = 0;
                int UpgradeCount_tool = 0;
                foreach (var fwu in FW_Upgeade_UI_List)
                {
                    // Phase_0p5 and Phase_1 both count as transferring. Other phases, such as
                    // Finish_Success or Phase_0p2, appear on no line.
                    if (fwu.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_0p5 || fwu.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_1)
                    {
                        TransferringCount_tool++;
                    }
                    else if (fwu.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_2)
                    {
                        // In Phase_2 a silent-mode device is counted on the waiting line, and a
                        // non-silent device on the Upgrading line.
                        if (fwu.SilentMode)
                        {
                            UpgradeCount_tool++;
                        }
                        else
                        {
                            SuccessCount_tool++;
                        }
                    }
                }
                // Progress prints as a whole percent, so 0.75 shows as 75% in en-US. The format
                // follows the current culture.
                return $"{App.LocManager["FWDetailPage_Progress"]}  {Progress:P0}" + Environment.NewLine +
                        $"{App.LocManager["FirmwarePage_DownliadingDot"]}  {TransferringCount_tool}" + Environment.NewLine +
                        $"Upgrading  {SuccessCount_tool}" + Environment.NewLine +
                        $"{App.LocManager["FirmwarePage_WaitingForUpgrade"]}  {UpgradeCount_tool}";

            }
            else
            {
                int SuccessCount_tool = 0;
                int FailedCount_tool = 0;
                int TimeoutCount_tool = 0;
                int UpgradeTimeoutCount_tool = 0;
                foreach (var fwu in FW_Upgeade_UI_List)
                {
                    // Final counts need an exact status match. A status in any other wording or
                    // language is counted nowhere.
                    if (fwu.Status == FW_Upgeade_UI.SuccessWord)
                    {
                        SuccessCount_tool++;
                    }
                    else if (fwu.Status == FW_Upgeade_UI.FailWord)
                    {
                        FailedCount_tool++;
                    }
                    else if (fwu.Status == FW_Upgeade_UI.BeforeP1Timeout || fwu.Status == FW_Upgeade_UI.P1Timeout)
                    {
                        // The two download timeout texts, which differ only by a trailing period,
                        // share one count shown under the P1Timeout label.
                        TimeoutCount_tool++;
                    }
                    else if (fwu.Status == FW_Upgeade_UI.P2Timeout)
                    {
                        UpgradeTimeoutCount_tool++;
                    }
                }
                return $"{FW_Upgeade_UI.SuccessWord}  {SuccessCount_tool}" + Environment.NewLine +
                       $"{FW_Upgeade_UI.FailWord}  {FailedCount_tool}" + Environment.NewLine +
                       $"{FW_Upgeade_UI.P1Timeout}  {TimeoutCount_tool}" + Environment.NewLine +
                       $"{FW_Upgeade_UI.P2Timeout}  {UpgradeTimeoutCount_tool}";
            }
        }
    }
    public bool ProgressBarVisble
    {
        get => progressVisble;
        set
        {
            SetProperty(ref progressVisble, value);
        }
    }
    bool progressVisble = true;
    public Microsoft.Maui.Graphics.Color ProgreesColor { get; set; } = DevicesViewModel.Get_Resources_Color("Primary500");
    public List<FW_Upgeade_UI> FW_Upgeade_UI_List { get; set; } = new List<FW_Upgeade_UI>();
    /// <summary>
    /// The summary words end in "(" so Refresh_UI can build "Succeeded(3)" and later recognise a
    /// finished summary with Contains.
    /// </summary>
    public static string ProccessingWord = "Processing";
    public static string succWord = "Succeeded(";
    public static string failWord = "Failed(";
    public static string timeoutWord = "Timeout(";
    public Task_of_FWUG(List<FW_Upgeade_UI> fW_Upgeade_UIs)
    {
        // Null or empty input leaves Time, FW_Version and DeviceNumber null and the device list
        // empty.
        if (fW_Upgeade_UIs == null || fW_Upgeade_UIs.Count == 0) return;
        this.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The version is taken from the first device only.
        this.FW_Version = fW_Upgeade_UIs[0].FW_Version;
        this.DeviceNumber = fW_Upgeade_UIs.Count.ToString();
        this.Progress = (float)0;
        this.Img_Btn_View_IMG = "img_view.png";

        // Only the references are copied into this task's own list. Later additions to the
        // caller's list do not reach the task, but changes to the rows themselves do.
        foreach (var item in fW_Upgeade_UIs)
        {
            this.FW_Upgeade_UI_List.Add(item);
        }
    }
    public void Refresh_UI()
    {
        if (isHistoryData) return;

        // An empty list also reaches the all-Phase_0 branch below, because All is true for an
        // empty sequence. Status then ends empty and the progress bar is hidden.
        if (FW_Upgeade_UI_List == null || FW_Upgeade_UI_List.Count == 0)
        {
            Progress = (float)0;
            Status = "";
        }
        // Once the summary is written and every device succeeded (Progress is 1), later calls
        // return early and the task stays as it is.
        if (Status == null || Status.Contains(succWord) || Status.Contains(failWord) || Status.Contains(timeoutWord))
        {
            if (this.Progress == 1f) return;
        }

        if (FW_Upgeade_UI_List != null && FW_Upgeade_UI_List.Count > 0)
        {
            float totalNumber = FW_Upgeade_UI_List.Count;
            float successCount = 0;
            int downloadingCount = 0;
            int upgradingCount = 0;
            foreach (var item in FW_Upgeade_UI_List)
            {
                // A device with a null status counts toward the total but toward no counter.
                if (item.Status == null) continue;
                // These checks are independent, so one status can add to more than one counter.
                if (item.Status == FW_Upgeade_UI.SuccessWord)
                {
                    successCount++;
                }
                if (item.Status.Contains(FW_Upgeade_UI.P1Word))
                {
                    downloadingCount++;
                }
                if (item.Status.Contains(FW_Upgeade_UI.P2Word1) || item.Status.Contains(FW_Upgeade_UI.P2Word2))
                {
                    upgradingCount++;
                }
            }
            // Only an exact SuccessWord counts as done. 3 of 4 succeeded gives 0.75.
            Progress = successCount / totalNumber;
            Downloading = downloadingCount;
            Upgrading = upgradingCount;
        }
        else
        {
            Progress = 0;
        }

        // When every device is in Phase_0 the task is treated as finished, and Status becomes the
        // result summary.
        if (FW_Upgeade_UI_List.All(ui => ui.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_0))
        {
            int successCount = 0;
            int failCount = 0;
            int timeoutCount = 0;
            foreach (var item in FW_Upgeade_UI_List)
            {
                if (item.Status == FW_Upgeade_UI.SuccessWord)
                {
                    successCount++;
                }
                else if (item.Status == FW_Upgeade_UI.FailWord)
                {
                    failCount++;
                }
                else if (item.Status == FW_Upgeade_UI.BeforeP1Timeout
                    || item.Status == FW_Upgeade_UI.P1Timeout
                    || item.Status == FW_Upgeade_UI.P2Timeout)
                {
                    // All three timeout kinds merge into one Timeout count here. The tooltip keeps
                    // upgrade timeouts separate.
                    timeoutCount++;
                }
            }
            string s1 = "";
            string s2 = "";
            string s3 = "";
            if (successCount > 0)
            {
                s1 = succWord + successCount.ToString() + "),";
            }
            if (failCount > 0)
            {
                s2 = failWord + failCount.ToString() + "),";
            }
            if (timeoutCount > 0)
            {
                s3 = timeoutWord + timeoutCount.ToString() + "),";
            }
            // 3 successes and 1 failure give "Succeeded(3),Failed(1)". With no matching statuses,
            // Status is empty.
            Status = (s1 + s2 + s3).TrimEnd(',');
            this.ProgressBarVisble = false;
        }
        else
        {
            Status = ProccessingWord;
        }
    }
    /// <summary>
    /// This builds the same summary as Refresh_UI, but it ignores isHistoryData and the finished
    /// guard and leaves Downloading and Upgrading unchanged.
    /// </summary>
    public void Refresh_UI_For_Language()
    {
        if (FW_Upgeade_UI_List == null || FW_Upgeade_UI_List.Count == 0)
        {
            Progress = (float)0;
            Status = "";
        }
        float totalNumber = FW_Upgeade_UI_List.Count;
        float successCount = 0;
        foreach (var item in FW_Upgeade_UI_List)
        {
            if (item.Status == FW_Upgeade_UI.SuccessWord)
            {
                successCount++;
            }
        }
        Progress = totalNumber == 0 ? 0f : successCount / totalNumber;
        if (FW_Upgeade_UI_List.All(ui => ui.DL_Status1 == FW_Upgeade_UI.DL_Status.Phase_0))
        {
            int successCount2 = 0;
            int failCount2 = 0;
            int timeoutCount = 0;
            foreach (var item in FW_Upgeade_UI_List)
            {
                if (item.Status == FW_Upgeade_UI.SuccessWord)
                {
                    successCount2++;
                }
                else if (item.Status == FW_Upgeade_UI.FailWord)
                {
                    failCount2++;
                }
                else if (item.Status == FW_Upgeade_UI.BeforeP1Timeout
                    || item.Status == FW_Upgeade_UI.P1Timeout
                    || item.Status == FW_Upgeade_UI.P2Timeout)
                {
                    timeoutCount++;
                }
            }
            string s1 = "";
            string s2 = "";
            string s3 = "";
            if (successCount2 > 0)
            {
                s1 = succWord + successCount2.ToString() + "),";
            }
            if (failCount2 > 0)
            {
                s2 = failWord + failCount2.ToString() + "),";
            }
            if (timeoutCount > 0)
            {
                s3 = timeoutWord + timeoutCount.ToString() + "),";
            }
            Status = (s1 + s2 + s3).TrimEnd(',');
            this.ProgressBarVisble = false;
        }
        else 
        {
            Status = ProccessingWord;
        }
    }
}

/// <summary>
/// One device's row within an upgrade task.
/// </summary>
public class FW_Upgeade_UI : ObservableObject
{
    /// <summary>
    /// Task_of_FWUG compares statuses with these words using ==, so a row's Status must equal one
    /// of them exactly to be counted.
    /// </summary>
    public static string SuccessWord = "Succeeded";
    public static string FailWord = "Failed";
    /// <summary>
    /// This text differs from P1Timeout only by the trailing period. Only exact comparison keeps
    /// the two apart.
    /// </summary>
    public static string BeforeP1Timeout = "Download Timeout.";
    public static string P1Timeout = "Download Timeout";
    public static string P2Timeout = "Upgrade Timeout";

    public static string P1Word = "";
    public static string P2Word1 = "";
    public static string P2Word2 = "";

    public static string SuccessWord_En = "";
    public static string FailWord_En = "";
    public static string BeforeP1Timeout_En = "";
    public static string P1Timeout_En = "";
    public static string P2Timeout_En = "";

    public static string SuccessWord_Fr = "";
    public static string FailWord_Fr = "";
    public static string BeforeP1Timeout_Fr = "";
    public static string P1Timeout_Fr = "";
    public static string P2Timeout_Fr = "";
    public string DeviceName { get; set; }
    public string Model
    {
        get
        {
            try
            {
                if (FW_Version == null) return "";
                // FW_Version is read as model, then an underscore, then the version. "AB_1.2"
                // gives Model "AB" and UpgradeVersion "1.2".
                return FW_Version.Split('_')[0];
            }
            catch (Exception)
            {

                return "";
            }
        }
        // Assignments are discarded. The value always comes from FW_Version, and no change is
        // announced when FW_Version changes.
        set
        {
        }
    }
    public string UpgradeVersion
    {
        get
        {
            try
            {
                if (FW_Version == null) return "";
                // Without an underscore the index is out of range, and the catch returns an empty
                // string.
                return FW_Version.Split('_')[1];
            }
            catch (Exception)
            {
                return "";
            }
        }
        set
        {
        }
    }
    public string Time { get; set; }
    public string FW_Version { get; set; }
    public string DeviceNumber { get; set; }
    public string Status
    {
        get => status;
        set
        {
            SetProperty(ref status, value);
        }
    }
    string status = "";
    
    public float Progress
    {
        get => progress;
        set
        {
            SetProperty(ref progress, value);
        }
    }
    float progress;
    internal double P1_Timeout = 120;
    internal double P0p5_Timeout = 40;
    internal double P2_Timeout = 360;
    public bool ProgressBarVisble
    {
        get
        {
            // The bar shows only in Phase_0p5 or Phase_1. The getter ignores the value stored by
            // the setter.
            if (DL_Status1 == DL_Status.Phase_1 || DL_Status1 == DL_Status.Phase_0p5)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        set => SetProperty(ref progressVisble, value);
    }
    bool progressVisble;
    public Microsoft.Maui.Graphics.Color ProgreesColor
    {
        get => progreesColor;
        set => SetProperty(ref progreesColor, value);
    }
    Microsoft.Maui.Graphics.Color progreesColor;
    public Microsoft.Maui.Graphics.Color StatusColor
    {
        get
        {
            // The color follows the status text. Null and the failure and timeout words get the
            // error color, exactly SuccessWord gets the success color, and anything else gets the
            // primary color.
            if (status == null) return DevicesViewModel.Get_Resources_Color("StatusError300");
            if (status == SuccessWord) return DevicesViewModel.Get_Resources_Color("StatusSuccess700");
            else if (status == FailWord || status == BeforeP1Timeout || status == P1Timeout || status == P2Timeout) return DevicesViewModel.Get_Resources_Color("StatusError300");
            else return DevicesViewModel.Get_Resources_Color("StatusPrimary700");
        }
        set => SetProperty(ref statusColor, value);
    }
    Microsoft.Maui.Graphics.Color statusColor;
    public string DockUUID { get; set; } = "";
    internal string UpLinkGroupID = "";
    public DL_Status DL_Status1;
    internal bool FirstTime_Phase1 = true;
    public string FirmwareUpgradeID;
    internal string SiteID = "";
    public bool SilentMode = true;  // true:静默模式    false: 非静默模式
    public DateTime P1andP2Counter;
    internal int FirstTime_Phase0p5_Timeout = 0;
    public bool Phase1_Saved;
    public bool Phase2_Saved;
    /// <summary>
    /// Known words are translated inside Status in place, so a composite text is converted piece by
    /// piece.
    /// </summary>
    public void RefreshStatus()
    {
        if (Status == null) return;
        // Only fr-FR and en-US are handled. Any other culture throws.
        if (App.LocManager.CurrentCulture == "fr-FR")
        {
            Status = Status.Replace(SuccessWord_En, SuccessWord_Fr);
            Status = Status.Replace(FailWord_En, FailWord_Fr);
            // The before-download timeout is replaced before the plain download timeout. If one
            // text contains the other, the longer text is then translated whole.
            Status = Status.Replace(BeforeP1Timeout_En, BeforeP1Timeout_Fr);
            Status = Status.Replace(P1Timeout_En, P1Timeout_Fr);
            Status = Status.Replace(P2Timeout_En, P2Timeout_Fr);
        }
        else if (App.LocManager.CurrentCulture == "en-US")
        {
            Status = Status.Replace(SuccessWord_Fr, SuccessWord_En);
            Status = Status.Replace(FailWord_Fr, FailWord_En);
            Status = Status.Replace(BeforeP1Timeout_Fr, BeforeP1Timeout_En);          
            Status = Status.Replace(P1Timeout_Fr, P1Timeout_En);
            Status = Status.Replace(P2Timeout_Fr, P2Timeout_En);
        }
        else
        {
            throw new Exception("Languge Fail. " + App.LocManager.CurrentCulture);
        }
    }
    /// <summary>
    /// The numbers are explicit and Phase_0p2 is 6, so numeric order does not follow phase order.
    /// </summary>
    public enum DL_Status
    {
        Phase_0 = 0,
        Phase_0p5 = 1,
        Phase_1 = 2,
        Phase_2 = 3,
        Finish_Success = 4,
        Finish_Fail = 5,
        Phase_0p2=6,
    }
}
public class FW_Manage_UI
{
    /// <summary>
    /// Every field starts empty rather than null.
    /// </summary>
    public FW_Manage_UI()
    {
        this.Model = "";
        this.Version = "";
        this.Upload_Time = "";
        this.Content = "";
    }
    public string Model { get; set; }
    public string Version { get; set; }
    public string Upload_Time { get; set; }
    public string Content { get; set; }
}
public class FW_Manage_UI_Ver2 : INotifyPropertyChanged
{
    public string Model { get; set; } = "";
    public ObservableCollection<FW_Manage_UI_Packet> Packets { get; set; } = new ObservableCollection<FW_Manage_UI_Packet>();
    private int _numberOfVersion;
    public int NumberOfVersion
    {
        get => _numberOfVersion;
        set
        {
            // A change is raised on every assignment, even when the value is unchanged.
            _numberOfVersion = value;
            OnPropertyChanged(nameof(NumberOfVersion));
        }
    }
    private string _percentageOfUpToUpdate = "";
    public string PercentageOfUpToUpdate
    {
        get => _percentageOfUpToUpdate;
        set
        {
            _percentageOfUpToUpdate = value;
            OnPropertyChanged("PercentageOfUpToUpdate");
        }
    }
    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
            // This keeps IsCollapsed the inverse of IsExpanded. Setting IsCollapsed directly
            // raises nothing and does not change IsExpanded.
            if (IsCollapsed == value)
            {
                IsCollapsed = !value;
                OnPropertyChanged("IsCollapsed");
            }
        }
    }
    private bool _isCollapsed;

    public bool IsCollapsed
    {
        get;
        set;
    }
    public bool IsSelectAll
    {
        get;
        set;
    }
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
}
