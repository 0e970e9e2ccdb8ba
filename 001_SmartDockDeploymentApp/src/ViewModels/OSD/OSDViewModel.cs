/*
 * Keeps a saved history of on-screen-display tasks, shows it nine tasks per page, sends tasks to
 * docks through the SDK, and tracks each dock's reply. New tasks come from the editor popups, from
 * duplication, or from JSON raised by OSDTaskController. Each is inserted at the front (capped at
 * 200), written to OSDData.json, paged back to page 1, and then passed to SendTaskToDockAsync.
 * That method marks selected docks as waiting and sends one message per target. ACK and result
 * events, handled on the main thread, move docks to DeviceReceived, Responded or Error and save
 * the list. A one-second timer started in Loadede resends each task once and ends overdue tasks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZallaTia.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Models;
using System.Collections.ObjectModel;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using MQTTnet.Samples.Server;
using SmartDockShared;
using System.IO;
using Newtonsoft.Json;
using SmartDockShared.Models;
using ZallaTia.Controllers;
namespace SmartDockDeploymentApp.ViewModels.OSD
{
    public partial class OSDViewModel : AuthorizedBaseViewModel
    {
        /// <summary>
        /// Opacity of the page content. DisappearPage steps it down toward 0 before navigation, and
        /// Loadede sets it back to 1.0.
        /// </summary>
        [ObservableProperty]
        public float? leavePageOpacity;

        /// <summary>
        /// Cleared by each navigation command before the fade starts; Loadede sets it to true
        /// again.
        /// </summary>
        [ObservableProperty]
        public bool? pageButtonVisble;

        [ObservableProperty]
        public Color btn_Color;

        [ObservableProperty]
        int imgLogo_Height;

        [ObservableProperty]
        int imgLogo_Width;

        /// <summary>
        /// Time of the last Loadede call. Navigation commands ignore taps that arrive within 0.1
        /// seconds of it.
        /// </summary>
        private DateTime DateTime_Loaded;

        [ObservableProperty]
        Thickness imgLogo_Margin;

        /// <summary>
        /// Created once by Loadede on the application dispatcher, so its one-second ticks run
        /// TaskTimeoutProccess_Elapsed1 on the UI thread. It stays null while OSD is disabled or no
        /// Application exists.
        /// </summary>
        private IDispatcherTimer TaskTimeoutTimer;
        /// <summary>
        /// Re-entry flag for the timeout pass: 1 while a pass runs and 0 otherwise. It is switched
        /// with Interlocked, so an overlapping tick returns at once.
        /// </summary>
        private int _isTaskTimeoutProcessing;

        // 改為 ObservableProperty 完整實作，讓 UI 切換頁面時可以觸發更新
        [ObservableProperty]
        private int? pageValueOfDevices;

        /// <summary>
        /// Text such as "2 / 5", meaning the current page over the page count, written by
        /// RefreshPageSwitcher.
        /// </summary>
        [ObservableProperty]
        private string? pageLabelOfDevices;
        [ObservableProperty]
        Color pageSwitLabColor;
        [ObservableProperty]
        Color pageSwitEntColor;

        // ==============================================
        // VISIBLE TASK LIST / 顯示分頁的工作列表實作 (9 items per page)
        // ==============================================
        private const int PageSize = 9;

        // Maui TwoWay Binding 必須透過 Property 的 get/set 十分準確地對 UI 發出 "OnPropertyChanged" 訊號
        private ObservableCollection<OSDTaskModel> visibleTaskList = new();
        /// <summary>
        /// Holds only the tasks of the current page. RefreshPageSwitcher clears and refills this
        /// same collection instead of replacing it.
        /// </summary>
        public ObservableCollection<OSDTaskModel> VisibleTaskList
        {
            get => visibleTaskList;
            set => SetProperty(ref visibleTaskList, value);
        }

        private ObservableCollection<OSDTaskModel> taskList = new();
        /// <summary>
        /// Full task history, with the newest insert at index 0, capped at 200 by InsertTask.
        /// SaveTasks writes this list, and LoadTasks replaces it through the setter so bindings
        /// pick up the new collection.
        /// </summary>
        public ObservableCollection<OSDTaskModel> TaskList
        {
            get => taskList;
            set => SetProperty(ref taskList, value);
        }
        /// <summary>
        /// Seconds after a task's Timetick before the timer resends it. For example, a Timetick of
        /// 1000 gives a resend on the first tick after 1010.
        /// </summary>
        int ResendTimeout = 10;

        // 同步鎖，確保同時間只有一個重發任務送出
        private readonly SemaphoreSlim _mqttSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set while a navigation command fades the page, so a second navigation tap during the
        /// fade does nothing.
        /// </summary>
        private bool gotoAsyncing;
        /// <summary>
        /// The constructor sets up branding, loads the saved tasks, pages them, and subscribes
        /// three handlers: ACK, task result, and incoming task JSON. Each handler marshals its work
        /// onto the main thread.
        /// </summary>
        public OSDViewModel()
        {
            // Publishes this instance through a static on App so other code can reach it.
            App.OSDViewModel1 = this;
            Btn_Color = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            ImgLogo_Margin = UserInterfaceFunction.WelcomPageWording1.Img_Logo_Margin;
            ImgLogo_Height = UserInterfaceFunction.WelcomPageWording1.ImgLogo_Height;
            ImgLogo_Width = UserInterfaceFunction.WelcomPageWording1.ImgLogo_Width;

            // 預設從第 1 頁開始
            PageValueOfDevices = 1;
            // Placeholder until the RefreshPageSwitcher call below, which is posted to the main
            // thread, writes the real label.
            PageLabelOfDevices = "1 / 1";

            // Initialize PageSwitcher colors from BrandManager
            try
            {
                string c1, c2;
                // If the color lookup throws, both page switcher colors stay unset; the empty
                // catch lets construction continue.
                BrandManager.GetPageSwitchColor(out c1, out c2);
                PageSwitLabColor = DevicesViewModel.Get_Resources_Color(c1);
                PageSwitEntColor = DevicesViewModel.Get_Resources_Color(c2);
            }
            catch { }

            // Read data from local file instead of server
            LoadTasks();

            // Initial update based on newly loaded tasks
            RefreshPageSwitcher(1);

            // 監聽 ACK (任務已成功發送到辦公室/強制伺服器)
            Server_Simple_Samples.OnOSDACKReceived += (osdAsk) =>
            {
                // Events can arrive off the UI thread, so TaskList and dock status are changed on
                // the main thread, where bindings observe them. An ACK finds its task by ID and
                // its dock by UUID; an ACK that matches neither is dropped.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var task = TaskList.FirstOrDefault(t => t.ID == osdAsk.ID);
                    if (task != null)
                    {
                        // 更感精準，依據公佈在server的commonID和Dock的UUID比對。
                        var dockObj = task.OSD_Docks.FirstOrDefault(d => d.UUID == osdAsk.UUID);
                        if (dockObj != null)
                        {
                            // Any error text marks the dock Error whatever its current status,
                            // including Responded or Timeout.
                            if (!string.IsNullOrWhiteSpace(osdAsk.Errormessage))
                            {
                                dockObj.Status = Dock_OSD_Status.Error;
                                task.NotifyStatusCounts();
                                SaveTasks();
                                return;
                            }

                            // 只有在還沒被設定為更新的狀態時，才變更為 DeviceReceived
                            if (dockObj.Status == Dock_OSD_Status.WaitingForResponse)
                            {
                                // Only a waiting dock advances. A dock already Responded, Timeout
                                // or Error keeps its status when a late ACK arrives, but counts
                                // are still refreshed and the file saved.
                                dockObj.Status = Dock_OSD_Status.DeviceReceived;
                            }
                            task.NotifyStatusCounts();
                            SaveTasks();
                        }
                    }
                });
            };

            // 監聽 Task Result (任務真實結束/回覆)
            Server_Simple_Samples.OnOSDTaskResultReceived += (osdTask) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var task = TaskList.FirstOrDefault(t => t.ID == osdTask.ID);
                    // Results for tasks the timer has already ended are ignored entirely, so a
                    // late vote does not change the stored outcome.
                    if (task != null && task.TaskStatus == TaskStatusEnum.Progress)
                    {
                        var dockObj = task.OSD_Docks.FirstOrDefault(d => d.UUID == osdTask.UUID);
                        if (dockObj != null)
                        {
                            // This error check runs before the status guards below, so an error
                            // result marks even a Responded or Timeout dock as Error.
                            if (!string.IsNullOrWhiteSpace(osdTask.Errormessage))
                            {
                                dockObj.Status = Dock_OSD_Status.Error;
                                task.NotifyStatusCounts();
                                SaveTasks();
                                return;
                            }

                            // 絕不覆蓋已回覆的狀態
                            if (dockObj.Status == Dock_OSD_Status.Responded) return;

                            // 未被指派任務的 Device 不處理
                            if (dockObj.Status == Dock_OSD_Status.NotSelected) return;

                            // 如果我們在 HandleAsk/超時強制更改為代碼結束（Timeout），則忽略伺服器事後發來的延遲時差結果
                            if (dockObj.Status == Dock_OSD_Status.Timeout) return;

                            // Reached only from WaitingForResponse, DeviceReceived, Selected or
                            // Error, because the three states above return first.
                            dockObj.Status = Dock_OSD_Status.Responded;

                            // 動態比對選項文字
                            dockObj.VotedOptionText = osdTask.OptionNumber.ToString();
                            // OptionNumber is 1-based. With buttons "Yes", "No", "Maybe",
                            // OptionNumber 2 gives button index 1, text "No" and VotedOptionIndex
                            // 1. OptionNumber 5, or a hidden or blank button, leaves the text as
                            // "5" and VotedOptionIndex unchanged.
                            if (osdTask.OptionNumber >= 1 && osdTask.OptionNumber <= task.OSD_Buttons.Count)
                            {
                                var voteBtn = task.OSD_Buttons[osdTask.OptionNumber - 1];
                                if (voteBtn.IsVisible && !string.IsNullOrEmpty(voteBtn.Text))
                                {
                                    dockObj.VotedOptionText = voteBtn.Text;
                                    dockObj.VotedOptionIndex = osdTask.OptionNumber - 1; // 0-based index
                                }
                            }

                            task.NotifyStatusCounts();
                            SaveTasks();
                        }
                    }
                });
            };

            // 監聽 MQTT OSD 任務結果 (內部直接觸發，並透過主執行緒派發去啟動自動辦公室建立)
            OSDTaskController.OnOSDTaskReceived += (json) =>
            {
                // Deserialization, layout and sending all run on the main thread. Any exception,
                // including from malformed JSON, only writes a debug line and drops the task.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        var newTask = JsonConvert.DeserializeObject<OSDTaskModel>(json);
                        if (newTask != null)
                        {
                            // 使用固定排版以確保在所有 Display Profiles 都不會超出邊界
                            for (int i = 0; i < newTask.OSD_Labels.Count; i++)
                            {
                                var label = newTask.OSD_Labels[i];
                                // Fixed layout that replaces whatever positions the JSON carried:
                                // label i sits at x 60, y 260 + 70·i. Four labels therefore land
                                // at y 260, 330, 400 and 470.
                                label.LocationX = 60;
                                label.LocationY = 260 + (i * 70);
                            }

                            // 按鈕排版固定，並使用指定 RGB 顏色 (192, 228, 105), (255, 232, 115), (248, 172, 90), (170, 227, 253)
                            int[][] btnColors = {
                                new int[]{ 192, 228, 105 },
                                new int[]{ 255, 232, 115 },
                                new int[]{ 248, 172, 90 },
                                new int[]{ 170, 227, 253 }
                            };

                            // Buttons are 222 wide and spaced 252 apart at y 565, giving x 60,
                            // 312, 564 and 816 with a 30-pixel gap. Only the first four get a
                            // fixed color; any later button keeps the color from the JSON.
                            for (int i = 0; i < newTask.OSD_Buttons.Count; i++)
                            {
                                var btn = newTask.OSD_Buttons[i];
                                // Voting captions become the 1-based button position, which
                                // matches the OptionNumber that result events carry.
                                if (newTask.CurrentTemplateType == OSDTemplateType.Voting)
                                {
                                    btn.Text = (i + 1).ToString(); // 強制覆寫為 1, 2, 3
                                }
                                btn.Width = 222;
                                btn.Height = 120;
                                btn.LocationX = 60 + (i * 252);
                                btn.LocationY = 565;
                                if (i < btnColors.Length)
                                {
                                    btn.Color_R = btnColors[i][0];
                                    btn.Color_G = btnColors[i][1];
                                    btn.Color_B = btnColors[i][2];
                                }
                            }

                            // ==============================================================================
                            // 後台靜默轉換：伺服器預設使用較易辨識的 Device ID (如序號)
                            // 但 DockNaviSite 實際使用 DB UUID，為避免比對失敗導致 TargetDevice 永遠是 0
                            // 必須在此處將 任務指派 (TargetDeviceUUIDs) 由 Device ID 自動轉換回使用者的 DB UUID
                            // ==============================================================================
                            if (newTask.TargetDeviceUUIDs != null && newTask.TargetDeviceUUIDs.Count > 0) 
                            {
                                // Incoming targets are dock Ids. Each is swapped for the matching
                                // dock's UUID, so later ACKs and results, which match docks by
                                // UUID, find their OSD_Dock. An Id with no matching dock, or a
                                // dock without a UUID, is left as it came.
                                var allDocks = SmartDockSDK.Instance?.DockNaviSite?.Docks;
                                if (allDocks != null)
                                {
                                    for (int i = 0; i < newTask.TargetDeviceUUIDs.Count; i++)
                                    {
                                        string incomingId = newTask.TargetDeviceUUIDs[i];
                                        
                                        // 尋找 Id 為 incomingId 的會議桌
                                        var dbDock = allDocks.FirstOrDefault(d => d.Id == incomingId);
                                        if (dbDock != null && !string.IsNullOrEmpty(dbDock.UUID))
                                        {
                                            newTask.TargetDeviceUUIDs[i] = dbDock.UUID;
                                            
                                            // 同步更新對應 OSD_Dock 物件的 UUID 與序號，確保底部會議桌清單正確匹配
                                            var osdDock = newTask.OSD_Docks.FirstOrDefault(d => d.UUID == incomingId || d.SerialNumber == incomingId);
                                            // The OSD_Docks entry may hold the incoming Id either
                                            // as its UUID or as its serial number. If neither
                                            // matches, the target list is still converted but that
                                            // entry keeps its old values.
                                            if (osdDock != null)
                                            {
                                                osdDock.UUID = dbDock.UUID;
                                                osdDock.SerialNumber = dbDock.SerialNo ?? "";
                                            }
                                        }
                                    }
                                }
                            }

                            newTask.UpdateLocationCoordinates();

                            // 把傳入的文字"Fast/Medium/Slow"轉換為整數計時器 (秒)
                            if (!string.IsNullOrEmpty(newTask.TaskTimeoutSpeed))
                            {
                                // Matching ignores case. An unrecognized or missing speed leaves
                                // TaskTimeout at whatever value the JSON supplied.
                                if (newTask.TaskTimeoutSpeed.Equals("Fast", StringComparison.OrdinalIgnoreCase)) newTask.TaskTimeout = 600;        // 10 mins
                                else if (newTask.TaskTimeoutSpeed.Equals("Medium", StringComparison.OrdinalIgnoreCase)) newTask.TaskTimeout = 3600; // 1 hour
                                else if (newTask.TaskTimeoutSpeed.Equals("Slow", StringComparison.OrdinalIgnoreCase)) newTask.TaskTimeout = 28800;  // 8 hours
                            }

                            // Timetick is the start point for both the 10-second resend and the
                            // TaskTimeout check in the timer pass, and it also sets the task's
                            // position in the page ordering.
                            newTask.Timetick = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                            // The task is inserted and saved before sending, so it stays listed
                            // even if the send throws into the catch below.
                            InsertTask(newTask);
                            SaveTasks();

                            // Update local list 
                            RefreshPageSwitcher(1);

                            await SendTaskToDockAsync(newTask);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error parsing REST OSD Task: {ex.Message}");
                    }
                });
            };
        }

        /// <summary>
        /// Runs when the page appears. It restores the visibility and opacity left by the last
        /// fade, records the load time for the tap guard, and starts the timeout timer.
        /// </summary>
        public void Loadede()
        {
            PageButtonVisble = true;
            LeavePageOpacity = 1.0f;
            DateTime_Loaded = DateTime.Now;

            // Because of the null check, re-entering the page reuses the running timer instead of
            // adding another tick handler.
            if (RestfulAPI_SimDatabase.SimulationDatabase.OSDEnable && TaskTimeoutTimer == null)
            {
                if (Microsoft.Maui.Controls.Application.Current != null)
                {
                    TaskTimeoutTimer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
                    TaskTimeoutTimer.Interval = TimeSpan.FromSeconds(1);
                    TaskTimeoutTimer.Tick += (s, e) => TaskTimeoutProccess_Elapsed1();
                    TaskTimeoutTimer.Start();
                }
            }

            // Always refresh for entering this page
            RefreshPageSwitcher(PageValueOfDevices);
        }

        /// <summary>
        /// Ignores null and tasks not in the list. After removal the page is re-clamped: with 10
        /// tasks on page 2, deleting one leaves 9 tasks and one page, so page 1 is shown.
        /// </summary>
        [RelayCommand]
        private void DeleteTask(OSDTaskModel task)
        {
            if (task != null && TaskList.Contains(task))
            {
                TaskList.Remove(task);
                SaveTasks();
                RefreshPageSwitcher(PageValueOfDevices);
            }
        }

        /// <summary>
        /// Newest first. Past 200 tasks, entries are dropped from the end; inserting into a full
        /// list of 200 removes the entry pushed to index 200. This method neither saves nor
        /// refreshes; its callers do both.
        /// </summary>
        private void InsertTask(OSDTaskModel task)
        {
            if (task == null) return;
            TaskList.Insert(0, task);

            // Cached history length
            while (TaskList.Count > 200)
            {
                TaskList.RemoveAt(TaskList.Count - 1);
            }
        }

        // ==============================================
        // JSON FILE PERSISTENCE IMPLEMENTATION
        // ==============================================
        private string GetOSDDataPath()
        {
            // Integrate full backup & restore loop by placing under the central SimulationDatabase folder.
            string baseFolder = RestfulAPI_SimDatabase.SimulationDatabase.DB_BaseFolder_Path;
            // Resolves to the base folder plus ServerData/OSDData.json; the folder is not created
            // here.
            string folder = Path.Combine(baseFolder, "ServerData");
            return Path.Combine(folder, "OSDData.json");
        }

        /// <summary>
        /// Overwrites the file with the whole TaskList as indented JSON. Any exception is
        /// swallowed, so callers get no sign that a save failed. It is called after most task or
        /// status changes and at most once per timer pass.
        /// </summary>
        public void SaveTasks()
        {
            try
            {
                string filePath = GetOSDDataPath();
                string jsonString = JsonConvert.SerializeObject(TaskList, Formatting.Indented);
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing file, or JSON that fails to parse or yields null, leaves the current TaskList
        /// in place.
        /// </summary>
        public void LoadTasks()
        {
            try
            {
                string filePath = GetOSDDataPath();
                if (File.Exists(filePath))
                {
                    string jsonString = File.ReadAllText(filePath);
                    var loadedTasks = JsonConvert.DeserializeObject<ObservableCollection<OSDTaskModel>>(jsonString);
                    if (loadedTasks != null)
                    {
                        foreach (var t in loadedTasks)
                        {
                            // 限制數量上限：Label 10 個、按鈕 4 個、圖片 6 個
                            while (t.OSD_Labels.Count > 10) t.OSD_Labels.RemoveAt(0);
                            while (t.OSD_Buttons.Count > 4) t.OSD_Buttons.RemoveAt(0);
                            while (t.OSD_Images.Count > 6) t.OSD_Images.RemoveAt(0);

                            t.NotifyStatusCounts();
                        }
                        // Assigned through the setter so PropertyChanged fires for the new
                        // collection; the constructor then pages it.
                        TaskList = loadedTasks;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each navigation command follows the same steps. It ignores taps within 0.1 s of Loadede
        /// or during another navigation, hides the page buttons, and fades out. It then clears the
        /// flag and sends a MessagingCenter message naming the destination, showing an alert if
        /// sending throws.
        /// </summary>
        [RelayCommand]
        private async Task GotoDevicePageAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1) return;
            if (gotoAsyncing) return;
            gotoAsyncing = true;

            PageButtonVisble = false;

            // Execute tasks sequentially
            await DisappearPage();
            // The flag is cleared before the message is sent, so a failed send does not block
            // later navigation.
            gotoAsyncing = false;
            try
            {
                MessagingCenter.Send(this, "NavigateToHome");
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    Shell.Current.CurrentPage.DisplayAlert("Navigation Error!", ex.Message, "OK"));
            }
        }

        /// <summary>
        /// Same flow as GotoDevicePageAsync; only the message differs.
        /// </summary>
        [RelayCommand]
        private async Task GotoDashboardAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1) return;
            if (gotoAsyncing) return;
            gotoAsyncing = true;

            PageButtonVisble = false;

            // Execute tasks sequentially
            await DisappearPage();
            gotoAsyncing = false;
            try
            {
                MessagingCenter.Send(this, "NavigateToDashboard");
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    Shell.Current.CurrentPage.DisplayAlert("Navigation Error!", ex.Message, "OK"));
            }
        }

        /// <summary>
        /// Same flow as GotoDevicePageAsync; only the message differs.
        /// </summary>
        [RelayCommand]
        private async Task GotoFWPageAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1) return;
            if (gotoAsyncing) return;
            gotoAsyncing = true;

            PageButtonVisble = false;

            // Execute tasks sequentially
            await DisappearPage();
            gotoAsyncing = false;
            try
            {
                MessagingCenter.Send(this, "NavigateToFWUpgradePage");
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    Shell.Current.CurrentPage.DisplayAlert("Navigation Error!", ex.Message, "OK"));
            }
        }

        /// <summary>
        /// Same flow as GotoDevicePageAsync; only the message differs.
        /// </summary>
        [RelayCommand]
        private async Task GotoSettingPageAsync()
        {
            if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1) return;
            if (gotoAsyncing) return;
            gotoAsyncing = true;

            PageButtonVisble = false;

            // Execute tasks sequentially
            await DisappearPage();
            gotoAsyncing = false;
            try
            {
                MessagingCenter.Send(this, "NavigateToSettingPage");
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    Shell.Current.CurrentPage.DisplayAlert("Navigation Error!", ex.Message, "OK"));
            }
        }

        /// <summary>
        /// Step size is 1 / (0.15 / 0.02) ≈ 0.133, so i takes about eight values (1.0, 0.867 …
        /// 0.067). Opacity runs from 0.95 down to about 0.017 at 20 ms per step, roughly 160 ms in
        /// total.
        /// </summary>
        private async Task DisappearPage()
        {
            DateTime now = DateTime.Now;
            int _delay = 20;
            float _sec = 0.15f;
            float scale = 1.0f / ((_sec) / (_delay / 1000f));

            // If the loop runs past 1.15 seconds, it sets opacity to 0 and stops early.
            for (float i = 1.0f; i >= 0.0f; i -= scale)
            {
                // Stop the fade when it runs longer than expected
                if ((DateTime.Now - now).TotalSeconds > (_sec + 1.0f))
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        LeavePageOpacity = 0.0f;
                    });
                    break;
                }

                // The 0.05 offset makes the first frame 0.95, and Math.Max keeps later values from
                // going negative.
                float val = Math.Max(0, i - 0.05f);
                // Each value is posted to the main thread; the loop paces itself with Task.Delay,
                // not with the UI update.
                MainThread.BeginInvokeOnMainThread(() => 
                { 
                    LeavePageOpacity = val; 
                });
                await Task.Delay(_delay);
            }
            await Task.Delay(10);
        }



        // ----------------------------------------------------------------
        // TASK COMMANDS
        // ----------------------------------------------------------------

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task BringTaskAsync()
        {
            // Nothing happens without a current Shell page. The type popup must return an
            // OSDTemplateType; any other result, such as a dismissed popup, ends the command just
            // as None does.
            if (Shell.Current?.CurrentPage != null)
            {
                var typePopup = new OSDTaskTypeSelectionPopup();
                var typeResult = await Shell.Current.CurrentPage.ShowPopupAsync(typePopup);

                if (typeResult is OSDTemplateType selectedType)
                {
                    // A None type ends the command without creating a task.
                    if (selectedType == OSDTemplateType.None)
                    {
                        return;
                    }
                    var newTask = new OSDTaskModel();
                    newTask.ApplyTemplate(selectedType);

                    var loadingPopup = new OSDLoadingPopup();
                    // The loading popup is awaited until it closes, and only then does the editor
                    // popup open.
                    await Shell.Current.CurrentPage.ShowPopupAsync(loadingPopup);

                    var popup = new OSDTaskPopupPage(newTask, forceResend: false);
                    // A null or non-OSDTaskModel result means the editor was cancelled, so nothing
                    // is stored or sent.
                    var result = await Shell.Current.CurrentPage.ShowPopupAsync(popup) as OSDTaskModel;

                    if (result != null)
                    {
                        result.Timetick = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                        InsertTask(result);
                        SaveTasks();
                        RefreshPageSwitcher(1);

                        // Sending comes after saving and paging, so the new task is listed before
                        // its docks move to WaitingForResponse.
                        await SendTaskToDockAsync(result);
                    }
                }
            }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task PreviewTaskAsync(OSDTaskModel task)
        {
            // Opens the editor on an existing task with forceResend true. A returned task gets a
            // fresh Timetick, which restarts its TaskTimeout window and moves it up in the page
            // ordering; it is then saved and sent. Unlike BringTaskAsync, the result is not
            // inserted into TaskList here.
            if (task == null) return;

            if (Shell.Current?.CurrentPage != null)
            {
                var loadingPopup = new OSDLoadingPopup();
                await Shell.Current.CurrentPage.ShowPopupAsync(loadingPopup);

                var popup = new OSDTaskPopupPage(task, forceResend: true);
                var result = await Shell.Current.CurrentPage.ShowPopupAsync(popup) as OSDTaskModel;

                if (result != null)
                {
                    result.Timetick = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                    SaveTasks();

                    await SendTaskToDockAsync(result);
                }
            }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task DuplicateTaskAsync(OSDTaskModel task)
        {
            if (task == null) return;
            try
            {
                // Clone Task
                string jsonStr = JsonConvert.SerializeObject(task);
                // The JSON round trip yields a separate object graph, so the edits below do not
                // touch the source task.
                var duplicatedTask = JsonConvert.DeserializeObject<OSDTaskModel>(jsonStr);

                if (duplicatedTask != null)
                {
                    // Deep Clone Wrapping Action
                    // Bind lambda triggers to the cloned instances so they don't reference old objects
                    for (int i = 0; i < duplicatedTask.OSD_Labels.Count; i++)
                    {
                        // Each label's handler is rebuilt against the copy: hiding label i of a
                        // voting copy hides button i of the copy. captureIndex holds i, because
                        // the for-loop variable is shared across iterations.
                        int captureIndex = i;
                        duplicatedTask.OSD_Labels[i].OnVisibilityChanged = (v) =>
                        {
                            if (duplicatedTask.CurrentTemplateType == OSDTemplateType.Voting && captureIndex < duplicatedTask.OSD_Buttons.Count)
                            {
                                duplicatedTask.OSD_Buttons[captureIndex].IsVisible = v;
                            }
                        };
                    }

                    // 複製工作時顯示 "原工作名稱_Copy(1)"
                    string baseName = task.TaskName;
                    string prefix = baseName;
                    int copyNumber = -1;

                    // 解析現有名稱，拆解出前綴與目前的複製序號 (如果有的話)
                    var match = System.Text.RegularExpressions.Regex.Match(baseName, @"^(?<base>.+?)_Copy(?:\((?<num>\d+)\))?$");
                    // How names parse: "Vote" does not match, so copyNumber stays -1. "Vote_Copy"
                    // gives prefix "Vote" with copyNumber 0, and "Vote_Copy(3)" gives prefix
                    // "Vote" with 3.
                    if (match.Success)
                    {
                        prefix = match.Groups["base"].Value;
                        if (match.Groups["num"].Success)
                        {
                            copyNumber = int.Parse(match.Groups["num"].Value);
                        }
                        else
                        {
                            copyNumber = 0; // 表示這是 _Copy 沒有數字的狀態
                        }
                    }

                    string newName = "";
                    // For an original name, the first free name among "Vote_Copy", "Vote_Copy(1)",
                    // "Vote_Copy(2)" … is used, compared without case.
                    if (copyNumber == -1)
                    {
                        // 它不是複製出來的，單純尋找 _Copy 且不發生衝突
                        string firstAttempt = prefix + "_Copy";
                        if (!TaskList.Any(t => t.TaskName.Equals(firstAttempt, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = firstAttempt;
                        }
                        else
                        {
                            int n = 1;
                            while (true)
                            {
                                string attempt = $"{prefix}_Copy({n})";
                                if (!TaskList.Any(t => t.TaskName.Equals(attempt, StringComparison.OrdinalIgnoreCase)))
                                {
                                    newName = attempt;
                                    break;
                                }
                                n++;
                            }
                        }
                    }
                    else // copyNumber >= 0, 代表是複製出來的
                    {
                        // 前面有 _Copy(1), _Copy(2) ...，直接遞增直到沒衝突
                        int n = copyNumber + 1;
                        // For a name that is already a copy, numbering continues upward and skips
                        // taken names. Duplicating "Vote_Copy" tries "Vote_Copy(1)" first, and
                        // duplicating "Vote_Copy(3)" tries "Vote_Copy(4)" first.
                        while (true)
                        {
                            string attempt = $"{prefix}_Copy({n})";
                            if (!TaskList.Any(t => t.TaskName.Equals(attempt, StringComparison.OrdinalIgnoreCase)))
                            {
                                newName = attempt;
                                break;
                            }
                            n++;
                        }
                    }

                    duplicatedTask.TaskName = newName;
                    // A new ID keeps ACKs and results for the copy, which are matched by ID, off
                    // the source task. Status Progress and ResendCount 0 make the timer treat the
                    // copy as newly sent.
                    duplicatedTask.ID = Guid.NewGuid().ToString();
                    duplicatedTask.Timetick = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                    duplicatedTask.TaskStatus = TaskStatusEnum.Progress;
                    duplicatedTask.ResendCount = 0;

                    // 清除所有統計數字 與 勝利標記
                    foreach (var label in duplicatedTask.OSD_Labels)
                    {
                        label.VoteCount = 0;
                        label.VotePercentage = 0;
                        label.IsWinner = false;
                    }
                    foreach (var btn in duplicatedTask.OSD_Buttons)
                    {
                        btn.VoteCount = 0;
                        btn.VotePercentage = 0;
                        btn.IsWinner = false;
                    }

                    // 複製任務時，把已被選取的桌子都帶過來並設為選項，其他所有桌子都維持不選取
                    duplicatedTask.TargetDeviceUUIDs.Clear();
                    // Targets are rebuilt from the docks. Every dock not in NotSelected, whether
                    // waiting, responded, timed out or in error, becomes Selected, and its
                    // non-empty UUID becomes a target. The copy therefore goes to every dock the
                    // source had assigned.
                    foreach (var dock in duplicatedTask.OSD_Docks)
                    {
                        dock.VotedOptionIndex = -1;
                        dock.VotedOptionText = string.Empty;
                        // 曾被指派過的桌子 (非 Unknown)，複本一律乾淨重來
                        if (dock.Status != Dock_OSD_Status.NotSelected)
                        {
                            dock.Status = Dock_OSD_Status.Selected;
                            dock.Selected = true;
                            if (!string.IsNullOrEmpty(dock.UUID))
                                duplicatedTask.TargetDeviceUUIDs.Add(dock.UUID);
                        }
                        else
                        {
                            dock.Selected = false;
                        }
                    }
                    duplicatedTask.NotifyStatusCounts();

                    InsertTask(duplicatedTask);
                    SaveTasks();
                    RefreshPageSwitcher(1);

                    // Automatically resend the duplicated copy right away
                    await SendTaskToDockAsync(duplicatedTask);
                }
            }
            catch (Exception ex)
            {
                // A failure in cloning, naming or sending shows an alert when a page exists. A
                // copy inserted before the failure stays in the list.
                if (Shell.Current?.CurrentPage != null)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                        Shell.Current.CurrentPage.DisplayAlert("Error", "Failed to duplicate task: " + ex.Message, "OK"));
                }
            }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task SendTaskToDockAsync(OSDTaskModel task)
        {
            // Only Selected docks move to WaitingForResponse; docks in other states keep theirs.
            // This method does not save those status changes itself.
            if (task == null) return;

            foreach (var dockObj in task.OSD_Docks)
            {
                if (dockObj.Status == Dock_OSD_Status.Selected)
                {
                    dockObj.Status = Dock_OSD_Status.WaitingForResponse;
                }
            }
            task.NotifyStatusCounts();

            // 任務分派真正傳送
            if (task.TargetDeviceUUIDs != null && task.TargetDeviceUUIDs.Count > 0)
            {
                // One message goes out per target, each carrying the whole task with its target
                // list cut to that single UUID. Three targets give three sends about 100 ms apart.
                // With no targets nothing is sent, but selected docks are still marked waiting.
                for (int i = 0; i < task.TargetDeviceUUIDs.Count; i++)
                {
                    var mqttTask = new OSDTaskMQTTModel(task);
                    mqttTask.TargetDeviceUUIDs.Clear();
                    mqttTask.TargetDeviceUUIDs.Add(task.TargetDeviceUUIDs[i]);

                    string jsonString = JsonConvert.SerializeObject(mqttTask);

                    int bytes = Encoding.UTF8.GetByteCount(jsonString);

                    // 每台裝置各自透過 SmartDockSDK 發送一次任務 JSON
                    await SmartDockShared.SmartDockSDK.Instance.Set_OSD_Task(jsonString);
                    await Task.Delay(100);
                }
            }
        }

        // ==============================================
        // TASK TIMEOUT / NO RESPONSE IMPLEMENTATION
        // ==============================================
        private void TaskTimeoutProccess_Elapsed1()
        {
            // Called every second by the dispatcher timer. It ends overdue tasks, queues at most
            // one resend per task, and saves once if anything changed.
            if (TaskList == null || TaskList.Count == 0) return;

            // CompareExchange sets the flag to 1 only when it was 0. A tick that finds 1 returns
            // at once, and the finally block resets the flag to 0.
            if (Interlocked.CompareExchange(ref _isTaskTimeoutProcessing, 1, 0) == 1)
                return;

            try
            {
                long now = DateTimeOffset.Now.ToUnixTimeSeconds();
                bool jsonModified = false;

                foreach (var task in TaskList)
                {
                    if (task.TaskStatus == TaskStatusEnum.Progress && task.OSD_Docks != null && task.OSD_Docks.Count != 0)
                    {
                        // Check full timeout first
                        if (now > task.Timetick + task.TaskTimeout)
                        {
                            // Example: a Timetick of 1000 with a TaskTimeout of 600 ends the task
                            // on the first tick after 1600. Docks still waiting or only
                            // acknowledged become Timeout, which the result handler then ignores.
                            // Because this check comes first, a task whose TaskTimeout is 10 or
                            // less ends without a resend.
                            task.TaskStatus = TaskStatusEnum.End;
                            foreach (var dockObj in task.OSD_Docks)
                            {
                                if (dockObj.Status == Dock_OSD_Status.WaitingForResponse || dockObj.Status == Dock_OSD_Status.DeviceReceived)
                                {
                                    dockObj.Status = Dock_OSD_Status.Timeout;
                                }
                            }
                            task.NotifyStatusCounts();
                            jsonModified = true;
                        }
                        // Check RESEND timeout (resend it once if pending)
                        else if (task.ResendCount < 1 && now > task.Timetick + ResendTimeout)
                        {
                            // Counted on this tick, before the resend waits for the semaphore, so
                            // later ticks queue no second resend; a task that turns out to need no
                            // resend still uses up its single resend.
                            task.ResendCount++;
                            // The resend runs on the thread pool, and the semaphore lets only one
                            // resend reach the SDK at a time. Unlike SendTaskToDockAsync, it sends
                            // one message without narrowing the target list to a single device. If
                            // ACKTimeoutResend returns false, it stops without sending; exceptions
                            // are swallowed and the semaphore is always released.
                            _ = Task.Run(async () =>
                            {
                                // 關鍵鎖：確保同時間只能有一個重發任務
                                await _mqttSemaphore.WaitAsync();

                                try
                                {
                                    // 檢查：若此任務已經收到回覆，直接中斷
                                    if (!task.ACKTimeoutResend())
                                    {
                                        return;
                                    }

                                    var mqttTask = new OSDTaskMQTTModel(task);
                                    string jsonString = JsonConvert.SerializeObject(mqttTask);
                                    await SmartDockShared.SmartDockSDK.Instance.Set_OSD_Task(jsonString);
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    _mqttSemaphore.Release();
                                }
                            });
                            // Set because ResendCount changed, so the incremented count gets
                            // saved.
                            jsonModified = true;
                        }
                    }
                }

                if (jsonModified)
                {
                    // Saves once per pass, however many tasks changed.
                    SaveTasks();
                }
            }
            catch (Exception)
            {
                // 忽略錯誤避免閃退
            }
            finally
            {
                // 重發程序執行完畢，釋放鎖定準備給下一次定時器
                Interlocked.Exchange(ref _isTaskTimeoutProcessing, 0);
            }
        }

        // ==============================================
        // PAGE SWITCHER LOGIC / 換頁連動細節
        // ==============================================

        public void RefreshPageSwitcher(int? pageValue)
        {
            // Posted to the main thread, and exceptions are swallowed. The page count is
            // ceil(count / 9), at least 1. With 20 tasks there are 3 pages; a request for page 5
            // is clamped to 3, the label reads "3 / 3", startIndex is 18, and the last 2 tasks are
            // shown.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (pageValue == null || pageValue <= 0 || TaskList == null)
                        PageValueOfDevices = 1;

                    decimal div = Math.Ceiling((decimal)TaskList.Count / PageSize);
                    if (div <= 0) div = 1;

                    if (pageValue < 1) PageValueOfDevices = 1;
                    else if (pageValue > div) PageValueOfDevices = (int)div;
                    else PageValueOfDevices = pageValue.Value;

                    PageLabelOfDevices = $"{PageValueOfDevices} / {div.ToString("0")}";

                    int startIndex = (PageValueOfDevices.Value - 1) * PageSize;

                    VisibleTaskList.Clear();

                    // Pages are ordered by Timetick, newest first, not by TaskList order. Tasks
                    // with equal Timeticks keep their list order, because OrderByDescending is a
                    // stable sort.
                    var pageTasks = TaskList.OrderByDescending(t => t.Timetick)
                                            .Skip(startIndex)
                                            .Take(PageSize);

                    foreach (var task in pageTasks)
                    {
                        VisibleTaskList.Add(task);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Re-applies the current PageValueOfDevices, clamping whatever value it now holds into the
        /// valid page range.
        /// </summary>
        public void PageSwitcherEntry()
        {
            RefreshPageSwitcher(PageValueOfDevices);
        }

        [RelayCommand]
        public void PreviousPage()
        {
            // There is no bounds check here: page 1 becomes 0, which RefreshPageSwitcher resets to
            // 1.
            PageValueOfDevices = PageValueOfDevices - 1;
            RefreshPageSwitcher(PageValueOfDevices);
        }

        [RelayCommand]
        public void NextPage()
        {
            // Going past the last page is clamped back: from 3 of 3 the value becomes 4, and
            // RefreshPageSwitcher sets it back to 3.
            PageValueOfDevices = PageValueOfDevices + 1;
            RefreshPageSwitcher(PageValueOfDevices);
        }
    }
}
