using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DockApp.Utils;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using Realms;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockShared.Models;
using SmartDockShared.Utils;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    /// <summary>
    /// Disposing this handle ends the change subscription; while it is held and undisposed, device
    /// change callbacks keep arriving.
    /// </summary>
    IDisposable devicesNotifyToken;
    [ObservableProperty]
    SmartDockShared.Models.Location selectedOffice;

    [ObservableProperty]
    Group selectedDepartment;

    /// <summary>
    /// IsDeviceListNotRefreshing is raised alongside, so bindings to the negated value update
    /// whenever this one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeviceListNotRefreshing))]
    bool isDeviceListRefreshing;

    /// <summary>
    /// IsDevicesEmpty depends on this count and is raised with it, so an empty-list view follows
    /// every count change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDevicesEmpty))]
    int allDevicesCount;

    [ObservableProperty]
    int inUseDevicesCount;

    [ObservableProperty]
    Dock selectedDevice;

    [ObservableProperty]
    bool queryStringEnabled;

    [ObservableProperty]
    string serverIP;
    [ObservableProperty]
    bool iPCorrect;

    [ObservableProperty]
    public bool? pageButtonVisble;

    [ObservableProperty]
    public float? leavePageOpacity;

    /// <summary>
    /// Static, so every instance of this view model shares one captured context.
    /// </summary>
    private static SynchronizationContext _mainThreadContext;

    [ObservableProperty]
    string selectModel;

    [ObservableProperty]
    string selectOnline;

    [ObservableProperty]
    string selectInUse;

    [ObservableProperty]
    string selectPower;

    [ObservableProperty]
    string searchWord;

    [ObservableProperty]
    string selectUSB;

    [ObservableProperty]
    string selectVideo;

    [ObservableProperty]
    string selectAudio;

    [ObservableProperty]
    string selectEthernet;

    [ObservableProperty]
    string selectFirmwareVersion;

    /// <summary>
    /// A plain field with no change notification; the screen only sees its value through
    /// AutoRebindCountString.
    /// </summary>
    public int? AutoRebindCount = 0;

    // Bottom progress text: device count only.
    [ObservableProperty]
    public string deviceProgressText;
    // Log-pull CSV progress text.
    [ObservableProperty]
    public string logProgressText;

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so handlers that touch bound
    /// properties have to hop to the main thread first.
    /// </summary>
    private System.Timers.Timer? AutoRebindProccess;
    private System.Timers.Timer? ServerOnProccess;
    private System.Timers.Timer? DashboardProccess;
    private System.Timers.Timer? NetDiagWatchdog;
    private System.Timers.Timer? WaitConnectProccess;

    // Most recent instant a successful REST API call finished. Watchdog timers
    // look at this to decide whether they can skip their own probe (any recent
    // API success implies CM is reachable) and to guard against the
    // connection-established-but-response-stuck state.
    private DateTime LastApiRequestTime;

    // Single-flight guard for the network diagnostic. Multiple watchdogs may
    // trigger it concurrently - first one runs, the rest skip.
    private bool isNetDiagRunning = false;
    private const int NetDiagIdleSeconds = 20;

    // Auto rebind after server IP recovery.
    private const int AutoRebindWaitSeconds = 20;
    /// <summary>
    /// Caps the auto-rebind wait at 180 seconds, nine times the 20-second base wait.
    /// </summary>
    private const int AutoRebindWaitMaxSeconds = 180;
    /// <summary>
    /// Ends in a space so a countdown value can be appended directly after "in".
    /// </summary>
    private const string waitConnectInString = "Checking the remaining devices in ";
    
    bool stopServerChangeProces = false;
    bool showConnectStatus = false;

    bool isAutoRebinding = false;
    private System.Timers.Timer? AutoServerIPChangeWatchdog;
    private const int AutoServerIPChangeCheckSeconds = 5;
    private System.Net.IPAddress? pendingNewServerIP = null;           // latest requested future SM IP
    private bool isAutoServerIPChanging = false;              // single-flight applying future SM IP
    private bool autoRebindSkipConfirm = false;              // skips account-permission wait for automatic rebind
    private bool autoRebindShowResult = false;
    private string? autoRebindOldServerIP = null;
    private bool isNetworkRecovering = false;                // wait this CM to become API-reachable
    private bool networkRecoveryPending = false;             // detector was busy; retry recovery after current poll
    /// <summary>
    /// Readonly so that every lock taken for network recovery uses the same instance; replacing it
    /// would let two threads each hold a different lock.
    /// </summary>
    private readonly object networkRecoveryArbiter = new();
    private bool networkRecoveryManualApplying = false;      // Manual Selected is currently being applied
    private bool networkRecoveryAutoApplied = false;         // First successful automatic IP is already applied
    private System.Timers.Timer? NetworkRecoveryWatchdog;    // 5s poll while recovering
    private const int NetworkRecoveryCheckSeconds = 5;
    /// <summary>
    /// With the 5-second poll above, recovery gets 60 / 5 = 12 checks before it times out.
    /// </summary>
    private const int NetworkRecoveryTimeoutSeconds = 60;
    private int networkRecoveryWaitCountdown = 0;
    private System.Threading.CancellationTokenSource? networkRecoveryCancellation;
    private bool isNetworkSwitching = false;                 // manual switch transition lock
    private ServerIPCangePopPage? serverIPChangePopPage;     // background discovery result window
    private bool networkRecoveryClosedManualList = false;    // Stop found/selected popup activity when recovery succeeds

    // Page-bottom progress banner.

    /// <summary>
    /// Alerts stay on the bottom banner for 4 seconds.
    /// </summary>
    private const int netStatusAlertMilliseconds = 4000;

    // Shared words
    private const string netStatusCheckingWord = "Checking...";
    private const string netStatusWaitWord = "Waiting";
    private const string netStatusDetectWord = "Detecting";

    // Server IP detection states.
    private const string netStatusSearchWord = "Searching...";
    private const string netStatusNotFoundWord = "Not found";

    // Top progress bar state (Restart/Bind/Wait/Connect).

    private readonly Dictionary<string, int> deviceConnectProgress = new();
    // Tracks which devices to count toward overall Connect progress and the denominator.
    private HashSet<string>? deviceProgressScope;
    private int deviceConnectTotal;
    private bool topProgressBusy;
    private double topProgressWriteRatio;
    // Current progress phase.
    /// <summary>
    /// None is the starting phase, before any Restart, Scan, Write or Connect step.
    /// </summary>
    private TopProgressPhase topProgressPhase = TopProgressPhase.None;
    private System.Timers.Timer? TopProgressPoller;
    /// <summary>
    /// At 300 ms the top progress bar is polled a little more than three times a second.
    /// </summary>
    private const int TopProgressPollMilliseconds = 300;

    private const string topProgressRestartWord = "Restart";
    private const string topProgressBindWord = "Bind";
    private const string topProgressWaitWord = "Wait";
    private const string topProgressScanWord = "Scan";
    private const string topProgressWriteWord = "Write";
    private const string topProgressConnectWord = "Connect";
    private const string topProgressDoneWord = "Done";
    private const string topProgressIncompleteWord = "Incomplete";

    bool _isChecked = false;
    /// <summary>
    /// Holds DateTime.MinValue until it is assigned.
    /// </summary>
    DateTime DateTime_Loaded;

    const int DashboardRefreshFreq = 30;
    int DashboardRefreshCount = 0;

    string bindDeviceString;
    string connectingString;
    string allString;
    string modelString;
    string onLineString;
    string offLineString;
    string inUseString;
    string notInUseString;
    string powerOnString;
    string powerOffString;
    string idleString;
    string noFirmwarePackageString;
    string upgradableString;
    string upToDateString;
    string powerString;
    string cancelString;
    string oKString;
    string uSBString;
    string videoString;
    string audioString;
    string ethernetString;
    string firmwareVerString;
    string firmwareStatusString;
    string rebindingString;
    string rebindingProccessString;
    string warningString;
    string discoveredString;
    string busyConnectingString;
    string noDockString;
    string sendDataString;
    string awaitingResponseString;
    string failedString;
    string addDeviceFailedString;
    string navigationErrorString;
    string deleteDeviceNoticeString;
    string fileNameString;
    string saveString;
    string successfulString;
    string exportSuccessMessageString;
    string selectOneDeviceString;
    string noticeString;
    string rebindingOfflineInString;
    string mQTTCertFailString;
    string mQTTServerErrorString;
    string mQTTClientErrorString;
    string restfulAPIFailString;
    string selectaModelFirstString;
    string serverIPAutoChangeFailString;
    string rebindDoneString;
    string rebindNoDockString;
    string rebindBusyDockString;
    string allDevicesConnectedString;
    // Strings of the log-pull and server-change notices (DevicesViewModel.DeviceActions.cs).
    string selectedLogInfoAlertString;
    string waitingLogInfo;
    string debugPlusCommitString;
    string debugPlusCommitMessageString;
    string serverChangedString;
    string serverChangedTo;

    /// <summary>
    /// These delegates stay null until the page assigns them, so anything invoking them must check
    /// for null first.
    /// </summary>
    public Func<object, EventArgs, Task> RebindNoticePopPageEvent;
    public Func<object, EventArgs, Task> ErrorlogPopPageEvent;
    public Func<object, EventArgs, Task> FWUpdateTimesPopPageEvent;
    public Func<object, EventArgs, Task> EnergySavedPopPageEvent;

    /// <summary>
    /// Set by the Start page: the device page's next load starts the REST server, the broker and
    /// the SDK's client, then rebinds the stored docks.
    /// </summary>
    public static bool ReBindingProccess = false;
    bool DontRefreshPages = false;
    bool InterfaceIsOK = false;
    Dictionary<string, int> FirmwareLatestVersion;
    bool checkStatus;

    System.Threading.CancellationTokenSource? _saveDebounceCts;

    /// <summary>
    /// A TaskCompletionSource completes only once, so each popup wait needs a fresh source; reusing
    /// a completed one would return the previous result immediately.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<List<bool>>? _popupClosedTcs;
    /// <summary>
    /// Kept apart from the first source so two popup waits can be outstanding without completing
    /// each other.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<List<bool>>? _popupClosedTcs2;

    bool gotoAsyncing = false;
    int testPowerState = 0;
    /// <summary>
    /// With five per page, devices 6 to 10 fall on page 2 and 12 devices fill three pages, the last
    /// holding two.
    /// </summary>
    const int PageSize = 5; // 一頁放 5 筆
    bool DashboardProccessIsRunning = false;

    float[] _values_PowerUseStatus;
    float[] _values_USB;
    float[] _values_Display;
    float[] _values_Audio;
    float[] _values_Ethernet;
    float[] _values_FirmwareInfor;
    float[,] _values_USBClass;
    float[,] _values_USBVendor;
    float[,] _values_USBVendorXClass;
    string[] _categoryLabels_USBClass;
    string[] _categoryLabels_USBVendor;
    string[,] _categoryLabels_VendorXCls;

    List<Task_of_FWUG> Task_FW_Updates1;
    List<Task_of_FWUG> Task_FW_UpdatesFilter;

    StatisticsData StatisticsData1;

    private bool MoneySavedPageOK;

    // ErrorLogAsync: the waiting view shows while logs download; LogCount counts the docks fetched.
    [ObservableProperty]
    bool waitingview;
    int LogCount;

    // The page the server-change notice returns to through LoadingPage ("Loading_<page>") and its PageSite tag.
    string _notificationPage;
    string _page;

    // Docks selected for deletion (DeleteDevice2Async).
    int DockCount => SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count(d => d.BeSelectedToDelete == true);
}
