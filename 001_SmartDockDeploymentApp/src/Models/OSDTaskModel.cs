using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui;

namespace SmartDockDeploymentApp.Models
{
    public class OSDTaskModel : ObservableObject
    {
        public const int MaxLabels = 10;
        public const int MaxButtons = 4;
        public const int MaxImages = 6;

        private OSDTemplateType currentTemplateType;
        
        public OSDTemplateType CurrentTemplateType
        {
            get => currentTemplateType;
            set
            {
                // The status title text depends on the template while the task has not started.
                if (SetProperty(ref currentTemplateType, value))
                {
                    OnPropertyChanged(nameof(StatusTitleText));
                }
            }
        }
        
        private string version = "1.0.0";
        private string id = Guid.NewGuid().ToString();
        private string taskName = "New Task";

        public string Version { get => version; set => SetProperty(ref version, value); }
        public string ID { get => id; set => SetProperty(ref id, value); }
        public string TaskName { get => taskName; set => SetProperty(ref taskName, value); }
        
        private TaskStatusEnum taskStatus = TaskStatusEnum.Progress;
        public TaskStatusEnum TaskStatus 
        { 
            get => taskStatus; 
            set 
            {
                if (SetProperty(ref taskStatus, value))
                {
                    OnPropertyChanged(nameof(StatusTitleText));
                    OnPropertyChanged(nameof(IsLiveVoting));
                    OnPropertyChanged(nameof(CardButtonText));
                }
            }
        }
        
        [JsonIgnore] public string CardButtonText => TaskStatus == TaskStatusEnum.Progress ? "Manage" : "View Results";

        public string StatusTitleText 
        {
            get
            {
                if (TaskStatus == TaskStatusEnum.Progress)
                {
                    return CurrentTemplateType switch
                    {
                        OSDTemplateType.Voting => "LIVE VOTING",
                        OSDTemplateType.Invitation => "LIVE INVITATION",
                        OSDTemplateType.Notification => "LIVE NOTIFICATION",
                        _ => "LIVE STATUS"
                    };
                }
                // Every status other than Progress shows final results.
                return "FINAL RESULTS";
            }
        }
        
        public bool IsLiveVoting => TaskStatus == TaskStatusEnum.Progress;
        
        private int timetick;
        public int Timetick { get => timetick; set => SetProperty(ref timetick, value); }
        
        private int taskTimeout = 28800;
        public int TaskTimeout { get => taskTimeout; set => SetProperty(ref taskTimeout, value); }
        
        private string taskTimeoutSpeed = "Slow";
        public string TaskTimeoutSpeed { get => taskTimeoutSpeed; set => SetProperty(ref taskTimeoutSpeed, value); }

        // Screen Properties
        private const int screen_Width = 3840;
        private const int screen_Height = 2160;
        private int osdWidth = 1097;
        private int osdHeight = 720;
        
        private bool isPreviewZoomedIn;

        public int ScreenWidth => screen_Width;
        public int ScreenHeight => screen_Height;
        
        /// <summary>
        /// Every scaled size below multiplies by these, so at 1.0 each equals its literal, for
        /// example TitleFontSize is 60.
        /// </summary>
        [JsonIgnore] public double ScaleX => 1.0;
        [JsonIgnore] public double ScaleY => 1.0;
        
        // Rendering Helpers (Scaled)
        [JsonIgnore] public double TitleFontSize => 60 * ScaleX;
        [JsonIgnore] public double TitleTransX => 60 * ScaleX;
        [JsonIgnore] public double TitleTransY => 60 * ScaleY;
        
        [JsonIgnore] public double SubTitleFontSize => 60 * ScaleX;
        [JsonIgnore] public double SubTitleTransX => 60 * ScaleX;
        [JsonIgnore] public double SubTitleTransY => 90 * ScaleY;
        
        [JsonIgnore] public double DividerTransY => 75 * ScaleY;
        [JsonIgnore] public double DividerHeightNormal => 10 * ScaleY;
        [JsonIgnore] public double DividerHeightZoomed => 3 * ScaleY;
        [JsonIgnore] public double LabelFontSize => 50 * ScaleX;
        [JsonIgnore] public double ButtonFontSize => 50 * ScaleX;
        [JsonIgnore] public CornerRadius ButtonCornerRadius => new CornerRadius(10 * ScaleX);
        [JsonIgnore] public CornerRadius OSDCornerRadius => new CornerRadius(12 * ScaleX);
        [JsonIgnore] public double OSDStrokeThickness => 1.5 * ScaleX;

        public int OSD_Width
        {
            get => osdWidth;
            set
            {
                if (SetProperty(ref osdWidth, value))
                {
                    OnPropertyChanged(nameof(PreviewScale));
                    OnPropertyChanged(nameof(SmallPreviewScale));
                    OnPropertyChanged(nameof(LargePreviewScale));
                    UpdateLocationCoordinates();
                }
            }
        }
        
        public int OSD_Height
        {
            get => osdHeight;
            set
            {
                if (SetProperty(ref osdHeight, value))
                {
                    OnPropertyChanged(nameof(PreviewScale));
                    OnPropertyChanged(nameof(SmallPreviewScale));
                    OnPropertyChanged(nameof(LargePreviewScale));
                    UpdateLocationCoordinates();
                }
            }
        }

        /// <summary>
        /// This fits the full 3840x2160 screen into a 1026x641 canvas. 1026/3840 is about 0.267 and
        /// 641/2160 is about 0.297, so width limits it to about 0.267.
        /// </summary>
        public double PreviewScale
        {
            get
            {
                if (ScreenWidth <= 0 || ScreenHeight <= 0) return 1.0;
                double maxCanvasW = 1026.0;
                double maxCanvasH = 641.0;
                
                double scaleW = maxCanvasW / ScreenWidth;
                double scaleH = maxCanvasH / ScreenHeight;
                return Math.Min(scaleW, scaleH);
            }
        }

        /// <summary>
        /// 344/3840 is about 0.090 and 210/2160 is about 0.097, so width limits it to about 0.090.
        /// </summary>
        public double SmallPreviewScale
        {
            get
            {
                 if (ScreenWidth <= 0 || ScreenHeight <= 0) return 1.0;
                 double maxCanvasW = 344.0;
                 double maxCanvasH = 210.0;
                 
                 double scaleW = maxCanvasW / ScreenWidth;
                 double scaleH = maxCanvasH / ScreenHeight;
                 return Math.Min(scaleW, scaleH);
            }
        }

        public bool IsPreviewZoomedIn
        {
            get => isPreviewZoomedIn;
            // DividerHeight depends on this flag, so its change is raised too.
            set { if (SetProperty(ref isPreviewZoomedIn, value)) OnPropertyChanged(nameof(DividerHeight)); }
        }
        
        /// <summary>
        /// These repeat the values of DividerHeightZoomed and DividerHeightNormal, so the three
        /// need to change together.
        /// </summary>
        [JsonIgnore] public double DividerHeight => IsPreviewZoomedIn ? 3 * ScaleY : 10 * ScaleY;

        private bool isReadOnly;
        public bool IsReadOnly { get => isReadOnly; set { if (SetProperty(ref isReadOnly, value)) OnPropertyChanged(nameof(IsEditable)); } }

        private bool isLabelsExpanded;
        public bool IsLabelsExpanded { get => isLabelsExpanded; set => SetProperty(ref isLabelsExpanded, value); }

        private bool isButtonsExpanded;
        public bool IsButtonsExpanded { get => isButtonsExpanded; set => SetProperty(ref isButtonsExpanded, value); }

        private bool isImagesExpanded;
        public bool IsImagesExpanded { get => isImagesExpanded; set => SetProperty(ref isImagesExpanded, value); }

        private bool isFiltersExpanded;
        public bool IsFiltersExpanded { get => isFiltersExpanded; set => SetProperty(ref isFiltersExpanded, value); }
        
        public bool IsEditable => !IsReadOnly;

        /// <summary>
        /// This fits the OSD box itself, not the screen, into 344x210. With 1097x720, 344/1097 is
        /// about 0.314 and 210/720 is about 0.292, so height limits it to about 0.292. The guard
        /// avoids dividing by a zero size.
        /// </summary>
        public double LargePreviewScale
        {
             get
             {
                 if (OSD_Width <= 0 || OSD_Height <= 0) return 1.0;
                 double maxCanvasW = 344.0;
                 double maxCanvasH = 210.0;
                 double scaleW = maxCanvasW / OSD_Width;
                 double scaleH = maxCanvasH / OSD_Height;
                 return Math.Min(scaleW, scaleH);
             }
        }

        private int osdLocation = 0; // 0-8 for Grid

        private int osdLocationX = 20;
        public int OSD_LocationX { get => osdLocationX; set => SetProperty(ref osdLocationX, value); }
        
        private int osdLocationY = 20;
        public int OSD_LocationY { get => osdLocationY; set => SetProperty(ref osdLocationY, value); }

        public int OSD_Location 
        {
            get => osdLocation;
            set
            {
                if (SetProperty(ref osdLocation, value))
                {
                    UpdateLocationCoordinates();
                    OnPropertyChanged(nameof(OSD_LocationDisplay));
                }
            }
        }

        [JsonIgnore]
        public string OSD_LocationDisplay
        {
            get
            {
                return OSD_Location switch
                {
                    0 => "Top Left",
                    1 => "Top Center",
                    2 => "Top Right",
                    3 => "Middle Left",
                    4 => "Center",
                    5 => "Middle Right",
                    6 => "Bottom Left",
                    7 => "Bottom Center",
                    8 => "Bottom Right",
                    _ => "Top Left"
                };
            }
        }

        /// <summary>
        /// The X and Y set by hand are overwritten whenever the size or the grid slot changes.
        /// Centre columns and rows get no margin. With the default 1097x720 box, centre X is
        /// (3840-1097)/2 = 1371 after integer division, right X is 2743-20 = 2723, middle Y is 720
        /// and bottom Y is 1440-20 = 1420. A box larger than the screen gives negative positions.
        /// </summary>
        public void UpdateLocationCoordinates()
        {
            int centerX = (ScreenWidth - OSD_Width) / 2;
            int rightX = ScreenWidth - OSD_Width;
            
            int middleY = (ScreenHeight - OSD_Height) / 2;
            int bottomY = ScreenHeight - OSD_Height;
            
            int margin = 20;
            
            // Out-of-range slots fall back to top-left, the same fallback OSD_LocationDisplay
            // uses.
            switch (OSD_Location)
            {
                case 0: // Top-Left
                    OSD_LocationX = margin;
                    OSD_LocationY = margin;
                    break;
                case 1: // Top-Center
                    OSD_LocationX = centerX;
                    OSD_LocationY = margin;
                    break;
                case 2: // Top-Right
                    OSD_LocationX = rightX - margin;
                    OSD_LocationY = margin;
                    break;
                case 3: // Middle-Left
                    OSD_LocationX = margin;
                    OSD_LocationY = middleY;
                    break;
                case 4: // Center
                    OSD_LocationX = centerX;
                    OSD_LocationY = middleY;
                    break;
                case 5: // Middle-Right
                    OSD_LocationX = rightX - margin;
                    OSD_LocationY = middleY;
                    break;
                case 6: // Bottom-Left
                    OSD_LocationX = margin;
                    OSD_LocationY = bottomY - margin;
                    break;
                case 7: // Bottom-Center
                    OSD_LocationX = centerX;
                    OSD_LocationY = bottomY - margin;
                    break;
                case 8: // Bottom-Right
                    OSD_LocationX = rightX - margin;
                    OSD_LocationY = bottomY - margin;
                    break;
                default: // Default to Top-Left
                    OSD_LocationX = margin;
                    OSD_LocationY = margin;
                    break;
            }
        }

        private string mainTitle = "Title";
        public string MainTitle { get => mainTitle; set => SetProperty(ref mainTitle, value); }
        
        private string subTitle = "Subtitle";
        public string SubTitle { get => subTitle; set => SetProperty(ref subTitle, value); }

        private bool isScheduleEnable = false;
        public bool IsScheduleEnable { get => isScheduleEnable; set => SetProperty(ref isScheduleEnable, value); }

        private DateTime scheduleDate = DateTime.Today;
        public DateTime ScheduleDate 
        {
            get => scheduleDate;
            set 
            {
                if (SetProperty(ref scheduleDate, value)) 
                { 
                    OnPropertyChanged(nameof(ScheduleTimestamp));
                    OnPropertyChanged(nameof(ScheduleDateDisplay));
                }
            }
        }

        /// <summary>
        /// In a .NET custom format "/" is the culture's date separator, so the slashes appear only
        /// where the current culture uses "/".
        /// </summary>
        public string ScheduleDateDisplay => ScheduleDate.ToString("yyyy / MM / dd");

        private TimeSpan scheduleTime = DateTime.Now.TimeOfDay;
        public TimeSpan ScheduleTime 
        {
             get => scheduleTime;
             set 
             {
                 if (SetProperty(ref scheduleTime, value))
                 {
                     OnPropertyChanged(nameof(ScheduleTimestamp));
                     OnPropertyChanged(nameof(ScheduleTimeDisplay));
                 }
             }
        }
        
        /// <summary>
        /// Seconds are left out and both parts are zero-padded, so 9 h 5 min shows as "09 : 05".
        /// </summary>
        public string ScheduleTimeDisplay => $"{ScheduleTime.Hours:D2} : {ScheduleTime.Minutes:D2}";
        
        public int ScheduleTimestamp 
        { 
            get 
            {
                try 
                {
                    // Seconds are dropped, and the time is read as local through DateTimeOffset's
                    // local offset. Any construction failure yields 0.
                    var dt = new DateTime(ScheduleDate.Year, ScheduleDate.Month, ScheduleDate.Day, ScheduleTime.Hours, ScheduleTime.Minutes, 0);
                    return (int)new DateTimeOffset(dt).ToUnixTimeSeconds();
                } 
                catch { return 0; }
            }
            set 
            {
                try 
                {
                    // FromUnixTimeSeconds throws for values out of its range; the catch discards
                    // them and keeps the current schedule. Date is set before time, and each
                    // setter raises ScheduleTimestamp separately.
                    var dt = DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime;
                    ScheduleDate = dt.Date;
                    ScheduleTime = dt.TimeOfDay;
                }
                catch {}
            }
        }
        
        // Collections
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ObservableCollection<OSD_Image> OSD_Images { get; set; } = new();
        
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ObservableCollection<OSD_Button> OSD_Buttons { get; set; } = new();
        
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ObservableCollection<OSD_Label> OSD_Labels { get; set; } = new();
        
        public ObservableCollection<OSD_Dock> OSD_Docks { get; set; } = new();

        // Live Task Status Properties
        public int SelectedCount => OSD_Docks.Count(d => d.Status == Dock_OSD_Status.Selected || d.Selected);
        /// <summary>
        /// Each status count is a fresh pass over OSD_Docks, so a change to a dock shows only after
        /// NotifyStatusCounts raises these counts.
        /// </summary>
        public int WaitingCount => OSD_Docks.Count(d => d.Status == Dock_OSD_Status.WaitingForResponse);
        public int ReceivedCount => OSD_Docks.Count(d => d.Status == Dock_OSD_Status.DeviceReceived);
        public int RespondedCount => OSD_Docks.Count(d => d.Status == Dock_OSD_Status.Responded);
        public int ErrorCount => OSD_Docks.Count(d => d.Status == Dock_OSD_Status.Error);
        /// <summary>
        /// Only visible items count. Buttons hold the tally for Notification and Invitation, and
        /// labels hold it for every other template.
        /// </summary>
        public int FakeTotalVotes 
        { 
            get
            {
                if (CurrentTemplateType == OSDTemplateType.Notification || CurrentTemplateType == OSDTemplateType.Invitation)
                {
                    return OSD_Buttons.Where(b => b.IsVisible).Sum(b => b.VoteCount);
                }
                return OSD_Labels.Where(l => l.IsVisible).Sum(l => l.VoteCount);
            }
        }
        
        public void NotifyStatusCounts()
        {
            // Ensure VoteColor is always up to date with Button Color
            for (int i = 0; i < OSD_Buttons.Count && i < OSD_Labels.Count; i++)
            {
                OSD_Buttons[i].AssociatedLabelText = OSD_Labels[i].Text;
                OSD_Labels[i].VoteColorOriginal = OSD_Buttons[i].ButtonColor; // Sync color
            }
            
            RecalculateVoteCounts();

            // The task is only auto-ended from Progress, and only when every
            // active dock has either responded or failed.
            if (TaskStatus == TaskStatusEnum.Progress)
            {
                // Docks still only Selected, or in any other state, are left out, so they never
                // hold the task open. With no active docks the task does not end.
                var activeTargets = OSD_Docks.Where(d => d.Status == Dock_OSD_Status.WaitingForResponse || d.Status == Dock_OSD_Status.DeviceReceived || d.Status == Dock_OSD_Status.Responded || d.Status == Dock_OSD_Status.Error).ToList();
                if (activeTargets.Count > 0)
                {
                    bool allDone = activeTargets.All(d => d.Status == Dock_OSD_Status.Responded || d.Status == Dock_OSD_Status.Error);
                    if (allDone)
                    {
                        TaskStatus = TaskStatusEnum.End;
                    }
                }
            }
            
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(WaitingCount));
            OnPropertyChanged(nameof(ReceivedCount));
            OnPropertyChanged(nameof(RespondedCount));
            OnPropertyChanged(nameof(ErrorCount));
            OnPropertyChanged(nameof(StatusTitleText));
            OnPropertyChanged(nameof(CardButtonText));
            OnPropertyChanged(nameof(IsLiveVoting));
            OnPropertyChanged(nameof(VisibleButtonCount));
            OnPropertyChanged(nameof(IsVotingTemplate));
            OnPropertyChanged(nameof(IsVotingResultsVisible));
            OnPropertyChanged(nameof(VisibleButtons));
            OnPropertyChanged(nameof(FakeTotalVotes));
            OnPropertyChanged(nameof(VisibleLabelCount));
            OnPropertyChanged(nameof(FirstFourLabels));
            OnPropertyChanged(nameof(LeaderboardOptions));
            OnPropertyChanged(nameof(IsLeaderboardToggleVisible));

            // Button captions change here after the notifications above have been raised. With
            // more than 4 visible labels the four buttons act as select, up, down and cancel;
            // otherwise they read 1 to n.
            if (IsVotingTemplate)
            {
                if (VisibleLabelCount > 4)
                {
                    // If more than 4 labels, buttons become OK, UP, DOWN, CANCEL
                    string[] standard = { "OK", "^", "v", "X" };
                    for (int i = 0; i < OSD_Buttons.Count && i < standard.Length; i++)
                    {
                        OSD_Buttons[i].Text = standard[i];
                    }
                }
                else
                {
                    // If 4 or fewer, numbered 1-4
                    for (int i = 0; i < OSD_Buttons.Count; i++)
                    {
                        OSD_Buttons[i].Text = $"{i + 1}";
                    }
                }
            }

            OnPropertyChanged(nameof(FakeTotalVotes));
        }

        public void RecalculateVoteCounts()
        {
            if (CurrentTemplateType == OSDTemplateType.Notification || CurrentTemplateType == OSDTemplateType.Invitation)
            {
                // 1. Calculate and Sync Buttons
                foreach (var btn in OSD_Buttons) btn.VoteCount = 0;
                foreach (var dock in OSD_Docks)
                {
                    // Docks whose index is negative or past the end of the list, including -1, are
                    // not tallied.
                    if (dock.VotedOptionIndex >= 0 && dock.VotedOptionIndex < OSD_Buttons.Count)
                    {
                        OSD_Buttons[dock.VotedOptionIndex].VoteCount++;
                    }
                }

                // Only visible buttons count toward the total, but every button gets a percentage
                // against it.
                int totalVotes = OSD_Buttons.Where(b => b.IsVisible).Sum(b => b.VoteCount);
                foreach (var btn in OSD_Buttons)
                {
                    btn.VotePercentage = totalVotes > 0 ? (double)btn.VoteCount / totalVotes : 0;
                    btn.IsWinner = false;
                }

                var sortedButtons = OSD_Buttons.Where(b => b.IsVisible).OrderByDescending(b => b.VoteCount).ToList();
                double cumulative = 0;
                foreach (var btn in sortedButtons)
                {
                    // CumulativePercentage is the share already taken by higher-ranked items, used
                    // as a start offset. Example: votes 3 and 1 give 0.75 and 0.25, so the offsets
                    // are 0 and 0.75.
                    btn.CumulativePercentage = cumulative;
                    cumulative += btn.VotePercentage;
                }

                // A winner needs at least one vote, and every item tied at the top count is a
                // winner. With no votes, or an empty list, nobody wins.
                int maxVotes = sortedButtons.FirstOrDefault()?.VoteCount ?? 0;
                if (maxVotes > 0)
                {
                    foreach (var btn in sortedButtons.Where(b => b.VoteCount == maxVotes)) btn.IsWinner = true;
                }

                foreach (var btn in OSD_Buttons) btn.NotifyVoteResults();
            }
            else if (IsVotingTemplate)
            {
                // 1. Calculate and Sync Labels (Assuming 1-to-1 mapping)
                foreach (var lbl in OSD_Labels) lbl.VoteCount = 0;
                foreach (var dock in OSD_Docks)
                {
                    if (dock.VotedOptionIndex >= 0 && dock.VotedOptionIndex < OSD_Labels.Count)
                    {
                        OSD_Labels[dock.VotedOptionIndex].VoteCount++;
                    }
                }

                // Unlike the button branch, this total sums every label, visible or not.
                int totalVotes = OSD_Labels.Sum(l => l.VoteCount);
                foreach (var lbl in OSD_Labels)
                {
                    lbl.VotePercentage = totalVotes > 0 ? (double)lbl.VoteCount / totalVotes : 0;
                    lbl.IsWinner = false;
                }

                var sorted = OSD_Labels.Where(l => l.IsVisible).OrderByDescending(l => l.VoteCount).ToList();
                double cumulative = 0;
                for(int i=0; i<sorted.Count; i++) 
                {
                    // Index is overwritten with the label's rank among visible labels by
                    // descending votes, replacing the slot position assigned at creation.
                    // OrderByDescending is stable, so tied labels keep their list order.
                    sorted[i].Index = i;
                    sorted[i].CumulativePercentage = cumulative;
                    cumulative += sorted[i].VotePercentage;
                }

                int maxVotes = sorted.FirstOrDefault()?.VoteCount ?? 0;
                if (maxVotes > 0)
                {
                    foreach (var lbl in sorted.Where(l => l.VoteCount == maxVotes)) lbl.IsWinner = true;
                }

                foreach (var lbl in OSD_Labels) lbl.NotifyVoteResults();
            }
        }
        
        public int VisibleButtonCount => OSD_Buttons.Count(b => b.IsVisible);
        public int VisibleLabelCount => OSD_Labels.Count(l => l.IsVisible);
        public bool IsVotingTemplate => CurrentTemplateType == OSDTemplateType.Voting;
        /// <summary>
        /// Results appear only in read-only mode and only when there are at least two visible
        /// options.
        /// </summary>
        public bool IsVotingResultsVisible => IsReadOnly && IsVotingTemplate && VisibleLabelCount >= 2;
        
        /// <summary>
        /// A new list is built on every read, so bindings see a fresh instance after each change
        /// notification.
        /// </summary>
        public IEnumerable<OSD_Button> VisibleButtons => OSD_Buttons.Where(b => b.IsVisible).ToList();
        
        // Helper for GridView Visibility (fixed 4 labels)
        public IEnumerable<OSD_Label> FirstFourLabels => OSD_Labels.Take(4);



        private bool _isLeaderboardExpanded;
        [JsonIgnore]
        public bool IsLeaderboardExpanded 
        { 
            get => _isLeaderboardExpanded; 
            // LeaderboardOptions is raised even when the value did not change.
            set 
            {
                SetProperty(ref _isLeaderboardExpanded, value);
                OnPropertyChanged(nameof(LeaderboardOptions));
            }
        }

        [JsonIgnore]
        public IEnumerable<ILeaderboardItem> LeaderboardOptions
        {
            get
            {
               if (CurrentTemplateType == OSDTemplateType.Notification || CurrentTemplateType == OSDTemplateType.Invitation)
               {
                   var items = OSD_Buttons.Where(b => b.IsVisible).OrderByDescending(b => b.VoteCount).Cast<ILeaderboardItem>().ToList();
                   // When collapsed, only the top four by votes are shown.
                   if (!IsLeaderboardExpanded) return items.Take(4).ToList();
                   return items;
               }
               else
               {
                   // Default: Labels as Options
                   var items = OSD_Labels.Where(l => l.IsVisible).OrderByDescending(l => l.VoteCount).Cast<ILeaderboardItem>().ToList();
                   if (!IsLeaderboardExpanded) return items.Take(4).ToList();
                   return items;
               }
            }
        }
        
        [JsonIgnore]
        public bool IsLeaderboardToggleVisible => VisibleLabelCount > 4;
        /// <summary>
        /// This is a public field, and Newtonsoft.Json serializes it along with the properties.
        /// </summary>
        public List<string> TargetDeviceUUIDs = new List<string>();
        
        public int ResendCount = 0;
        
        
        public OSDTaskModel()
        {
            // This records the moment of creation in Unix seconds. A value present in JSON
            // replaces it after construction.
            Timetick = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Each collection is filled only when empty; a partly filled collection is not topped up.
        /// Labels that arrive by deserialization or are added elsewhere get no visibility callback
        /// from here.
        /// </summary>
        public void EnsureDefaultItems()
        {
            if (OSD_Images.Count == 0)
            {
                for (int i = 0; i < MaxImages; i++) 
                {
                    OSD_Images.Add(new OSD_Image { LocationX = 0, LocationY = 0 });
                }
            }
            // Buttons step by 252 (width 222 plus a 30 gap), so the last one ends at 816+222 =
            // 1038, inside the default 1097 width. The row at 570 with height 120 ends at 690,
            // inside the height of 720.
            if (OSD_Buttons.Count == 0)
            {
                int btnY = (int)(570 * ScaleY);
                int[] btnX = { (int)(60 * ScaleX), (int)(312 * ScaleX), (int)(564 * ScaleX), (int)(816 * ScaleX) };
                int btnW = (int)(222 * ScaleX);
                int btnH = (int)(120 * ScaleY);
                
                // Prepare default data
                int[][] colors = {
                    new int[]{192, 228, 105},
                    new int[]{255, 232, 115},
                    new int[]{248, 172, 90},
                    new int[]{170, 227, 253}
                };
                
                for(int i=0; i<MaxButtons; i++) {
                    OSD_Buttons.Add(new OSD_Button { 
                        IsVisible = true,
                        Text = $"{i+1}",
                        LocationX = btnX[i],
                        LocationY = btnY,
                        Width = btnW,
                        Height = btnH,
                        Color_R = colors[i][0],
                        Color_G = colors[i][1],
                        Color_B = colors[i][2]
                    });
                }
            }
            if (OSD_Labels.Count == 0)
            {
                int[] labelYs = { (int)(260 * ScaleY), (int)(330 * ScaleY), (int)(400 * ScaleY), (int)(470 * ScaleY) };
                for(int i=0; i<4; i++) 
                {
                    if (i >= MaxLabels) break;
                    
                    // This only matters if the loop runs past 4 items: rows keep a 70 spacing, so
                    // i = 4 would sit at 540.
                    int labelY = i < labelYs.Length ? labelYs[i] : (int)((470 + (i - 3) * 70) * ScaleY);
                    
                    var lbl = new OSD_Label { 
                        Index = i,
                        IsVisible = true, 
                        SlotName = $"Slot {i+1}",
                        Text = $"Option {i+1}",
                        LocationX = (int)(60 * ScaleX),
                        LocationY = labelY
                    };
                    
                    int captureIndex = i;
                    // The loop variable is copied into captureIndex because a C# for-loop variable
                    // is shared by every closure made in the loop; without the copy each label's
                    // callback would see the final value 4 and no button would be toggled. The
                    // template is checked when the callback runs, so the mirroring to the
                    // same-index button only happens while the task is a Voting task.
                    lbl.OnVisibilityChanged = (v) => {
                        if (CurrentTemplateType == OSDTemplateType.Voting && captureIndex < OSD_Buttons.Count)
                        {
                            OSD_Buttons[captureIndex].IsVisible = v;
                        }
                    };
                    
                    OSD_Labels.Add(lbl);
                }
            }
        }

        /// <summary>
        /// All button colours, captions and visibility are reset before the template switch. Voting
        /// keeps the labels, images and titles as they were.
        /// </summary>
        public void ApplyTemplate(OSDTemplateType type)
        {
            CurrentTemplateType = type;
            EnsureDefaultItems();
            
            // Reset common defaults
            foreach (var label in OSD_Labels) label.IsMultiLine = false;
            
            // Default Button Colors
            int[][] defaultColors = {
                new int[]{192, 228, 105}, // Green
                new int[]{255, 232, 115}, // Yellow
                new int[]{248, 172, 90},  // Orange
                new int[]{170, 227, 253}  // Blue
            };
            
            for(int i=0; i<OSD_Buttons.Count && i<defaultColors.Length; i++) {
               OSD_Buttons[i].Color_R = defaultColors[i][0];
               OSD_Buttons[i].Color_G = defaultColors[i][1];
               OSD_Buttons[i].Color_B = defaultColors[i][2];
               OSD_Buttons[i].Text = $"{i+1}";
               OSD_Buttons[i].IsVisible = false; // Reset visibility
            }

            switch (type)
            {
                case OSDTemplateType.Voting:
                    TaskName = "New Voting Task";
                    foreach(var b in OSD_Buttons) b.IsVisible = true;
                    break;

                case OSDTemplateType.Notification:
                    TaskName = "New Notification Task";
                    MainTitle = "Notification from [Name]";
                    SubTitle = "You have a notification.";
                    
                    // Disable images for notification templates
                    foreach(var img in OSD_Images) img.IsVisible = false;
                    
                    // Setup Label 1 for notification text, others hidden
                    for(int i=0; i<OSD_Labels.Count; i++) {
                        if(i == 0) {
                            OSD_Labels[i].IsVisible = true;
                            OSD_Labels[i].Text = "notification"; 
                            OSD_Labels[i].IsMultiLine = true;
                        } else {
                             OSD_Labels[i].IsVisible = false;
                        }
                    }
                    
                    // Enable 1 Button (Button index 2)
                    // Buttons: 0, 1, 2, 3. So use Index 2.
                    if(OSD_Buttons.Count >= 4) 
                    {
                        // The single OK button takes the first colour, green, in place of the
                        // orange its slot was just given. With fewer than four buttons, nothing is
                        // shown.
                        OSD_Buttons[2].IsVisible = true;
                        OSD_Buttons[2].Text = "OK";
                        // Ensure Green color for Index 2
                         OSD_Buttons[2].Color_R = defaultColors[0][0];
                         OSD_Buttons[2].Color_G = defaultColors[0][1];
                         OSD_Buttons[2].Color_B = defaultColors[0][2];
                    }
                    break;
                
                case OSDTemplateType.Invitation:
                    TaskName = "New Meeting Invitation";
                    MainTitle = "Invitation";
                    SubTitle = "Join our session";
                    
                    // Disable images for invitation templates
                    foreach(var img in OSD_Images) img.IsVisible = false;
                    
                    // Setup Label 1
                    for(int i=0; i<OSD_Labels.Count; i++) {
                        if(i == 0) {
                            OSD_Labels[i].IsVisible = true;
                            OSD_Labels[i].Text = "You are invited to the meeting."; 
                            OSD_Labels[i].IsMultiLine = true;
                        } else {
                             OSD_Labels[i].IsVisible = false;
                        }
                    }
                    
                    // Enable 2 Buttons (Button index 2 and 3)
                    if(OSD_Buttons.Count >= 4) 
                    {
                        // Yes and No keep the slot colours set above, orange and blue.
                        OSD_Buttons[2].IsVisible = true;
                        OSD_Buttons[2].Text = "Yes";
                        
                        OSD_Buttons[3].IsVisible = true; 
                        OSD_Buttons[3].Text = "No";
                    }
                    break;

                // The buttons stay hidden from the reset above, so a Custom task starts with
                // nothing visible.
                case OSDTemplateType.Custom:
                    TaskName = "Custom Task";
                    MainTitle = "";
                    SubTitle = "";
                    
                    // Clear
                    foreach(var img in OSD_Images) img.IsVisible = false;
                    foreach(var lbl in OSD_Labels) lbl.IsVisible = false;
                    break;
            }
        }
        
        /// <summary>
        /// The list is cleared on every call, so only docks still WaitingForResponse become
        /// targets. Received, responded and failed docks are never resent to. The return value is
        /// true exactly when the list is non-empty.
        /// </summary>
        public bool ACKTimeoutResend()
        {
            TargetDeviceUUIDs.Clear();
            
            bool resendNeeded = false;
            
            foreach (var dock in OSD_Docks)
            {
                if (dock.Status == Dock_OSD_Status.WaitingForResponse)
                {
                    TargetDeviceUUIDs.Add(dock.UUID);
                    resendNeeded = true;
                }
            }
            return resendNeeded;
        }
        
        
        private int fakeWaitingCount = 0;
        private int fakeRespondedCount = 0;
        private int fakeErrorCount = 0;

    }
}
