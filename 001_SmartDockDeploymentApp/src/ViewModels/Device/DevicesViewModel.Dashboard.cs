using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RestfulAPI_Server.Utils;
using RestfulAPI_SimDatabase;
using RestfulAPI_SimDatabase.ProtSense;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockShared;
using SmartDockShared.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using EventArgs = System.EventArgs;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        #region Parameter

        #region Page Switcher

        #region Paging Related

        /// <summary>
        /// Page switcher uses
        /// </summary>
        private void RefreshPageSwitcher(int? pageValue)
        {
            // While DontRefreshPages is set, page commands still change PageValueOfDevices, but
            // the label and the shown list stay as they were.
            if (DontRefreshPages)
                return;

            // ShowUIDevices and the page properties feed the UI, so they are changed on the main
            // thread. The work is only queued, so the new page is not yet shown when this method
            // returns.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // A null or non-positive page resets to 1 and returns without rebuilding the
                    // label or the shown list. PreviousPage from page 1, or NextPage on a null
                    // page, lands here.
                    if (pageValue == null || pageValue <= 0 || FilteredDevices == null)
                    {
                        PageValueOfDevices = 1;
                        return;
                    }
                    // Five docks per page. For example, 12 docks give ceil(12 / 5) = 3 pages; a
                    // request for page 4 is clamped to 3, which skips 10 and shows the last 2
                    // docks.
                    decimal totalPages = Math.Ceiling(FilteredDevices.Count / 5.0m);
                    // With no filtered docks the count is 0 and the ceiling is 0. Forcing one page
                    // keeps the label at "1 / 1" and the Skip offset at 0.
                    if (totalPages <= 0)
                    {
                        totalPages = 1;
                    }
                    if (pageValue < 1)
                    {
                        PageValueOfDevices = 1;
                    }
                    else if (pageValue > totalPages)
                    {
                        PageValueOfDevices = (int)totalPages;
                    }
                    else
                    {
                        PageValueOfDevices = pageValue.Value;
                    }
                    PageLabelOfDevices = $"{PageValueOfDevices} / {totalPages:0}"; // page label

                    int c = 0;

                    c = (PageValueOfDevices.Value - 1) * PageSize;
                    // The existing collection is cleared and refilled rather than replaced
                    // whenever it already exists, so views bound to that instance keep tracking
                    // it.
                    if (ShowUIDevices == null)
                        ShowUIDevices = new ObservableCollection<Dock>();
                    else
                        ShowUIDevices?.Clear();
                    foreach (Dock s in FilteredDevices.Skip(c).Take(PageSize))
                    {
                        ShowUIDevices?.Add(s);
                    }
                }
                catch { }
                finally { }
            });
        }
        /// <summary>
        /// Page switcher uses
        /// </summary>
        public void PageSwitcherEntry()
        {
            // Does nothing until the filtered list exists, so entering a page number before the
            // docks load changes nothing.
            if (FilteredDevices == null)
                return;
            RefreshPageSwitcher(PageValueOfDevices);
        }       
 
        [RelayCommand]
        public void PreviousPage()
        {
            PageValueOfDevices = PageValueOfDevices - 1;
            RefreshPageSwitcher(PageValueOfDevices);
        }

        [RelayCommand]
        public void NextPage()
        {
            PageValueOfDevices = PageValueOfDevices + 1;
            RefreshPageSwitcher(PageValueOfDevices);
        }

        #endregion

        #endregion

        private async void DashboardProccess_Elapsed1(object? sender, ElapsedEventArgs e)
        {
            // The timer can fire again while a fetch is still awaiting. This flag drops
            // overlapping ticks instead of running two refreshes at once.
            if (DashboardProccessIsRunning)
                return;
            try
            {
                DashboardProccessIsRunning = true;
                // Each tick only counts down and updates the label. The dashboard is fetched only
                // when the count reaches zero. For example, with DashboardRefreshFreq = 30, one
                // fetch happens every 30 ticks.
                DashboardRefreshCount = DashboardRefreshCount - 1;
                DashboardRefreshString = $"The chart updates every {DashboardRefreshCount} seconds.";
                if (DashboardRefreshCount > 0)
                {
                    DashboardProccessIsRunning = false;
                    return;
                }                    

                // The count is reset before the fetch, so a failed or empty fetch still restarts
                // the countdown rather than retrying on every tick.
                DashboardRefreshCount = DashboardRefreshFreq;

                // The chart setters raise events that bound charts handle, so the assignments run
                // on the main thread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks == null ||
                            SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count == 0)
                        {
                            return;
                        }
                        // Docks[0] is only the object the call is made on. The whole Docks list is
                        // passed in, so the data covers every dock.
                        DashboardOutputData RefreshData1 = await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[0].GetDocksDashboardData(SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks, FirmwareLatestVersion);
                        if (RefreshData1 == null)
                            return;
                        Values_PowerUseStatus = RefreshData1.Values_PowerUseStatus;

                        Values_USB = RefreshData1.Values_USBStatus;

                        Values_Display = RefreshData1.Values_DisplayStatus;

                        Values_Audio = RefreshData1.Values_AudioStatus;

                        Values_Ethernet = RefreshData1.Values_EthernetStatus;

                        Values_FirmwareInfor = RefreshData1.Values_FWInfoStatus;

                        // Values are assigned before labels, and both setters raise
                        // PropertyChanged_USBClass. A handler therefore fires twice per refresh,
                        // and on the first call it sees the new values paired with the previous
                        // labels. The vendor and vendor-by-class pairs below follow the same
                        // order.
                        Values_USBClass = RefreshData1.Values_USBClass;
                        CategoryLabels_USBClass = RefreshData1.CategoryLabels_USBClass;

                        Values_USBVendor = RefreshData1.Values_Vendor;
                        CategoryLabels_USBVendor = RefreshData1.CategoryLabels_Vendor;

                        Values_USBVendorXClass = RefreshData1.Values_VendorXCls;
                        CategoryLabels_VendorXCls = RefreshData1.CategoryLabels_VendorXCls;

                        // Must come after CategoryLabels_VendorXCls is assigned, because
                        // RefreshClassLabels reads the property rather than its argument.
                        RefreshClassLabels(CategoryLabels_VendorXCls);
                    }
                    catch { }
                    finally { }
                });
            }
            finally
            {
                // Reached on every path, including the early return above, so a thrown fetch
                // cannot leave the guard stuck and stop later refreshes.
                DashboardProccessIsRunning = false;
                await Task.CompletedTask;
            }
        }

        private void RefreshClassLabels(string[,] colorsWord)
        {
            // Every flag is cleared first so a class that vanished since the last refresh hides
            // its legend entry. Only labels present in this refresh turn a flag back on.
            DEF_IsVisible = false;
            AUD_IsVisible = false;
            COM_IsVisible = false;
            HID_IsVisible = false;
            PID_IsVisible = false;
            IMG_IsVisible = false;
            PRN_IsVisible = false;
            MSC_IsVisible = false;
            HUB_IsVisible = false;
            CDC_IsVisible = false;
            CH_SC_IsVisible = false;
            CS_IsVisible = false;
            VID_IsVisible = false;
            PHC_IsVisible = false;
            A_V_IsVisible = false;
            BB_IsVisible = false;
            TCB_IsVisible = false;
            BD_IsVisible = false;
            MCTCP_IsVisible = false;
            I3C_IsVisible = false;
            XBX_IsVisible = false;
            DIAG_IsVisible = false;
            WLS_IsVisible = false;
            MISC_IsVisible = false;
            ASI_IsVisible = false;
            VEND_IsVisible = false;

            // Scans the CategoryLabels_VendorXCls property, not the colorsWord argument, so the
            // property must be assigned before this runs. A null array throws at GetLength, and
            // the caller's empty catch swallows it after every flag below has already been
            // cleared.
            for (int i = 0; i < CategoryLabels_VendorXCls.GetLength(0); i++)
            {
                for (int j = 0; j < CategoryLabels_VendorXCls.GetLength(1); j++)
                {
                    string cellValue = CategoryLabels_VendorXCls[i, j];

                    // Ignore null or empty values
                    if (string.IsNullOrEmpty(cellValue))
                        continue;

                    // Matching is exact and case-sensitive. A label not listed here, or one that
                    // differs only in case or spacing, shows no legend entry. A repeated label
                    // just sets the same flag again.
                    switch (cellValue)
                    {
                        case "Defined at Interface level":
                            DEF_IsVisible = true;
                            break;
                        case "Audio":
                            AUD_IsVisible = true;
                            break;
                        case "Communications":
                            COM_IsVisible = true;
                            break;
                        case "Human Interface Device":
                            HID_IsVisible = true;
                            break;
                        case "Physical Interface Device":
                            PID_IsVisible = true;
                            break;
                        case "Imaging":
                            IMG_IsVisible = true;
                            break;
                        case "Printer":
                            PRN_IsVisible = true;
                            break;
                        case "Mass Storage":
                            MSC_IsVisible = true;
                            break;
                        case "Hub":
                            HUB_IsVisible = true;
                            break;
                        case "CDC Data":
                            CDC_IsVisible = true;
                            break;
                        case "Chip/SmartCard":
                            CH_SC_IsVisible = true;
                            break;
                        case "Content Security":
                            CS_IsVisible = true;
                            break;
                        case "Video":
                            VID_IsVisible = true;
                            break;
                        case "Personal Healthcare":
                            PHC_IsVisible = true;
                            break;
                        case "Audio/Video":
                            A_V_IsVisible = true;
                            break;
                        case "Billboard":
                            BB_IsVisible = true;
                            break;
                        case "Type-C Bridge":
                            TCB_IsVisible = true;
                            break;
                        case "Bulk Display":
                            BD_IsVisible = true;
                            break;
                        case "MCTCP over USB":
                            MCTCP_IsVisible = true;
                            break;
                        case "I3C":
                            I3C_IsVisible = true;
                            break;
                        case "Xbox":
                            XBX_IsVisible = true;
                            break;
                        case "Diagnostic":
                            DIAG_IsVisible = true;
                            break;
                        case "Wireless":
                            WLS_IsVisible = true;
                            break;
                        case "Miscellaneous Device":
                            MISC_IsVisible = true;
                            break;
                        case "Application Specific Interface":
                            ASI_IsVisible = true;
                            break;
                        case "Vendor Specific Class":
                            VEND_IsVisible = true;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        #region Device Information Parameters
        /// <summary>
        /// Each chart gets its own event instead of the shared PropertyChanged. The setters raise
        /// them on every assignment, even when the same array is assigned again.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_PowerUseStatus;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_USB;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_Display;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_Audio;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_Ethernet;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_FirmwareInfor;

        public float[] Values_PowerUseStatus
        {
            get => _values_PowerUseStatus;
            set
            {
                _values_PowerUseStatus = value;
                PropertyChanged_PowerUseStatus?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_PowerUseStatus)));
            }
        }
        public float[] Values_USB
        {
            get => _values_USB;
            set
            {
                _values_USB = value;
                PropertyChanged_USB?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_USB)));
            }
        }

        public float[] Values_Display
        {
            get => _values_Display;
            set
            {
                _values_Display = value;
                PropertyChanged_Display?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_Display)));
            }
        }

        public float[] Values_Audio
        {
            get => _values_Audio;
            set
            {
                _values_Audio = value;
                PropertyChanged_Audio?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_Audio)));
            }
        }

        public float[] Values_Ethernet
        {
            get => _values_Ethernet;
            set
            {
                _values_Ethernet = value;
                PropertyChanged_Ethernet?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_Ethernet)));
            }
        }

        public float[] Values_FirmwareInfor
        {
            get => _values_FirmwareInfor;
            set
            {
                _values_FirmwareInfor = value;
                PropertyChanged_FirmwareInfor?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_FirmwareInfor)));
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_USBClass;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_USBVendor;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged_USBVendorXClass;

        public float[,] Values_USBClass
        {
            get => _values_USBClass;
            set
            {
                _values_USBClass = value;
                PropertyChanged_USBClass?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_USBClass)));
            }
        }
        public float[,] Values_USBVendor
        {
            get => _values_USBVendor;
            set
            {
                _values_USBVendor = value;
                PropertyChanged_USBVendor?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_USBVendor)));
            }
        }
        public float[,] Values_USBVendorXClass
        {
            get => _values_USBVendorXClass;
            set
            {
                _values_USBVendorXClass = value;
                PropertyChanged_USBVendorXClass?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Values_USBVendorXClass)));
            }
        }

        public string[] CategoryLabels_USBClass
        {
            get => _categoryLabels_USBClass;
            set
            {
                _categoryLabels_USBClass = value;
                PropertyChanged_USBClass?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CategoryLabels_USBClass)));
            }
        }
        public string[] CategoryLabels_USBVendor
        {
            get => _categoryLabels_USBVendor;
            set
            {
                _categoryLabels_USBVendor = value;
                PropertyChanged_USBVendor?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CategoryLabels_USBVendor)));
            }
        }
        public string[,] CategoryLabels_VendorXCls 
        {
            get => _categoryLabels_VendorXCls;
            set
            {
                _categoryLabels_VendorXCls = value;
                PropertyChanged_USBVendorXClass?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CategoryLabels_VendorXCls)));
            }
        }

        #endregion

        /// <summary>
        /// Export Function
        /// </summary>
        public ICommand ExportUSBConntectedCommand => new Command(async () =>
        {
            // The button colours are swapped while the export runs and swapped back in the finally
            // block. This covers cancelled, failed and blocked exports too.
            Btn_SaveCSVBColor = Color.FromArgb("#FFFFFF");
            Btn_SaveCSVFColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
            try
            {
            // While auto-rebinding is in progress the export is refused and only the rebind notice
            // is raised.
            if (isAutoRebinding == true)
            {
                if (RebindNoticePopPageEvent != null)
                {
                    RebindNoticePopPageEvent.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks == null ||
                            SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count < 1)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, "No Dock Found", oKString);
                        return;
                    }
                    var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                    string folderResultPath = await CrossPlatformFilePicker.PickFolderAsync(); // åŸ·è¡Œé¸æ“‡è³‡æ–™å¤¾çš„ä»£ç¢¼
                    // A cancelled picker gives null, which is treated like an empty path and ends
                    // the export quietly.
                    folderResultPath = folderResultPath ?? "";
                    if (string.IsNullOrEmpty(folderResultPath))
                        return;

                    // å½ˆå‡ºè¼¸å…¥æ¡†è®“ä½¿ç”¨è€…è‡ªå·±è¼¸å…¥æª”å
                    var fileName = await Shell.Current.CurrentPage.DisplayPromptAsync(
                        fileNameString,               // æ¨™é¡Œ
                        null,                     // è¨Šæ¯
                        saveString,                      // é è¨­æŒ‰éˆ•æ–‡å­—
                        cancelString,                   // å–æ¶ˆæŒ‰éˆ•æ–‡å­—
                        null,                        // Placeholder æç¤ºæ–‡å­—
                        -1,                         // è¼¸å…¥æ¡†çš„æœ€å¤§é•·åº¦
                        null,                       // Keyboard é¡žåž‹ (å¯ä»¥æŒ‡å®šæ•¸å­—éµç›¤ã€é›»å­éƒµä»¶éµç›¤ç­‰)
                        "");      // é è¨­å€¼
                    // A cancelled prompt returns null and an empty name is refused, so either one
                    // ends the export. The ".csv" extension is always appended to the name.
                    if (string.IsNullOrEmpty(fileName))
                        return;

                    string outputPath = Path.Combine(folderResultPath, fileName + ".csv");

                    List<DashboardOutputData.ExportUSBConnectedDataClass> connectData = await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[0].GetExportUSBConnectedData(SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks);
                    if (connectData == null ||
                        connectData.Count < 1)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, "No USB Devices Connected", oKString);
                        return;
                    }
                    List<string> lines = new List<string>();

                    lines.Add($"\"Device Name\",\"Model\",\"Serial No.\",\"Port\",\"Vendor ID\",\"Product ID\",\"USB Class\",\"Vendor Name\",\"Product Name\"");
                    foreach (var s in connectData)
                    {
                        string line = string.Join(",",
                        Escape(s.DeviceName),
                        Escape(s.Model),
                        Escape(s.SerialNo),
                        Escape(s.Port),
                        Escape("'" + s.VendorID),
                        Escape("'" + s.ProductID),
                        Escape(s.USBClass),
                        Escape(s.VendorName),
                        Escape(s.ProductName));

                        lines.Add(line);
                    }
                    // Writes UTF-8 without a byte-order mark and overwrites an existing file of
                    // the same name without asking.
                    File.WriteAllLines(outputPath, lines);

                    await Shell.Current.CurrentPage.DisplayAlert(saveString + " " + successfulString, exportSuccessMessageString + outputPath, oKString);
                }
                catch (Exception ex)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, ex.Message, oKString);
                    return;
                }
            });
            }
            catch {}
            finally
            {
                Btn_SaveCSVBColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
                Btn_SaveCSVFColor = Color.FromArgb("#FFFFFF");
            }
        });
        public ICommand ExportUSBConntected2Command => new Command(async () =>
        {
            if (isAutoRebinding == true)
            {
                if (RebindNoticePopPageEvent != null)
                {
                    RebindNoticePopPageEvent.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks == null ||
                            SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count < 1)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, "No Dock Found", oKString);
                        return;
                    }

                    // å½ˆå‡ºè³‡æ–™å¤¾é¸æ“‡è¦–çª—
                    var folderResult = await FolderPicker.PickAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), CancellationToken.None);
                    // IsSuccessful is false when the user cancels the picker or picking fails, and
                    // the export ends without a message.
                    if (!folderResult.IsSuccessful)
                        return;

                    // å½ˆå‡ºè¼¸å…¥æ¡†è®“ä½¿ç”¨è€…è‡ªå·±è¼¸å…¥æª”å
                    var fileName = await Shell.Current.CurrentPage.DisplayPromptAsync(
                        fileNameString,               // æ¨™é¡Œ
                        null,                     // è¨Šæ¯
                        saveString,                      // é è¨­æŒ‰éˆ•æ–‡å­—
                        cancelString,                   // å–æ¶ˆæŒ‰éˆ•æ–‡å­—
                        null,                        // Placeholder æç¤ºæ–‡å­—
                        -1,                         // è¼¸å…¥æ¡†çš„æœ€å¤§é•·åº¦
                        null,                       // Keyboard é¡žåž‹ (å¯ä»¥æŒ‡å®šæ•¸å­—éµç›¤ã€é›»å­éƒµä»¶éµç›¤ç­‰)
                        "");      // é è¨­å€¼
                    if (string.IsNullOrEmpty(fileName))
                        return;

                    string outputPath = Path.Combine(folderResult.Folder.Path, fileName + ".csv");

                    List<DashboardOutputData.ExportUSBConnectedDataClass> connectData = await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[0].GetExportUSBConnectedData(SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks);
                    if (connectData == null ||
                        connectData.Count < 1)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, "No USB Devices Connected", oKString);
                        return;
                    }
                    List<string> lines = new List<string>();

                    lines.Add($"\"Device Name\",\"Model\",\"Serial No.\",\"Port\",\"Vendor ID\",\"Product ID\",\"USB Class\",\"Vendor Name\",\"Product Name\"");
                    foreach (var s in connectData)
                    {
                        string line = string.Join(",",
                        Escape(s.DeviceName),
                        Escape(s.Model),
                        Escape(s.SerialNo),
                        Escape(s.Port),
                        Escape("'" + s.VendorID),
                        Escape("'" + s.ProductID),
                        Escape(s.USBClass),
                        Escape(s.VendorName),
                        Escape(s.ProductName));

                        lines.Add(line);
                    }
                    File.WriteAllLines(outputPath, lines);

                    await Shell.Current.CurrentPage.DisplayAlert(saveString + " " + successfulString, exportSuccessMessageString + outputPath, oKString);
                }
                catch (Exception ex)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, ex.Message, oKString);
                    return;
                }
            });
        });

        private static string Escape(string? value)
        {
            if (value == null) return "";
            // Embedded quotes are doubled and the field is wrapped in quotes, so commas and quotes
            // inside a value stay in one field. A null value becomes an empty, unquoted field.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        #region Statistics Parameters

        /// <summary>
        /// PageOK Command
        /// </summary>
        [RelayCommand]
        private async Task CurrentStatusClickAsync()
        {
            CurrentStatusVisible = true;
            StatisticsVisible = false;

            Btn_CurrentStatusColor = Btn_Color;
            Btn_StatisticsColor = Color.FromArgb("#BFBFBF");
        }

        [RelayCommand]

        private async Task StatisticsClickAsync()
        {
            CurrentStatusVisible = false;
            StatisticsVisible = true;

            Btn_CurrentStatusColor = Color.FromArgb("#BFBFBF");
            Btn_StatisticsColor = Btn_Color;

            
            try
            {
                // The firmware history file holds Base64 text that decrypts to a JSON list. If
                // reading, decoding, decrypting or parsing fails, an alert is shown and the method
                // returns with the Statistics view already showing, without recalculating.
                string saveString2 = File.ReadAllText(SimulationDatabase.DB_FWHistory_Path);
                string plainJson = AES_ECB_Manager.Decrypt(Convert.FromBase64String(saveString2), AES_ECB_Manager.TheKey);

                Task_FW_Updates1 = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Task_of_FWUG>>(plainJson);
            }
            catch(Exception ex)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, $"Failed to read firmware update data. {ex.Message}", oKString);
                return;
            }

            try
            {
                // The settings file is optional. A missing file, or JSON that deserializes to
                // null, falls back to default settings.
                if (System.IO.Path.Exists(SimulationDatabase.DB_Statistics_Path))
                {
                    string saveString3 = File.ReadAllText(SimulationDatabase.DB_Statistics_Path);
                    StatisticsData1 = Newtonsoft.Json.JsonConvert.DeserializeObject<DockApp.Utils.StatisticsData>(saveString3);
                    if (StatisticsData1 == null)
                    {
                        StatisticsData1 = new DockApp.Utils.StatisticsData();
                    }
                }
                else
                {
                    StatisticsData1 = new DockApp.Utils.StatisticsData();
                }

                // StartDate
                if (!DateTime.TryParseExact(StatisticsData1.StartDate, "yyyy/MM/dd",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out DateTime dt))
                {
                    // The fallback keeps the current time of day, unlike a parsed date, which is
                    // midnight. The range therefore starts at this time of day one year back.
                    dt = DateTime.Now.AddYears(-1);
                    StatisticsData1.StartDate = dt.ToString("yyyy/MM/dd");
                }
                StartDate = dt;
                StartDateEntry = StartDate.ToString("yyyy/MM/dd");

                // EndDate
                if (!DateTime.TryParseExact(StatisticsData1.EndDate, "yyyy/MM/dd",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out DateTime dt2))
                {
                    dt2 = DateTime.Now;
                    StatisticsData1.EndDate = dt2.ToString("yyyy/MM/dd");
                }
                EndDate = dt2;
                EndDateEntry = EndDate.ToString("yyyy/MM/dd");

                // ITHourlyWage
                ITHourlyWage = StatisticsData1.ITHourlyWage.ToString(CultureInfo.InvariantCulture);

                // EnergyCostKH
                EnergyCostPK = StatisticsData1.EnergyCostKH.ToString(CultureInfo.InvariantCulture);
            }
            catch(Exception)
            {
                // Only the dates are reset here. ITHourlyWage and EnergyCostPK keep whatever they
                // showed before.
                StatisticsData1 = new DockApp.Utils.StatisticsData();
                StartDate = DateTime.Today.AddYears(-1);
                StartDateEntry = StartDate.ToString("yyyy/MM/dd");

                EndDate = DateTime.Today;
                EndDateEntry = EndDate.ToString("yyyy/MM/dd");
            }

            // Recalculates immediately so the Statistics view shows figures for the loaded range.
            await CalendarOKAsync();

            return;
        }


        [RelayCommand]
        public async Task CalendarOKAsync()
        {
            // The placeholders are shown first. They stay if there is no history, because the
            // early return below skips InitialFWUpdateTimes.
            FwUpdateTime = "Firmware upgrade - - times";
            SavingHours = "Time saving - - hours";
            EnergySavedTime = "Energy saved - - Kilowatt-hour";
            MoneySaved = "Money saved - - US dollar";

            // Makes the end date inclusive: an end date at midnight becomes 23:59:59 on the same
            // day.
            DateTime endDate2 = EndDate.AddHours(23);
            endDate2 = endDate2.AddMinutes(59);
            endDate2 = endDate2.AddSeconds(59);
            Task_FW_UpdatesFilter = new List<Task_of_FWUG>();
            FWUpdateTimes?.Clear();

            try
            {
                if (Task_FW_Updates1 == null || Task_FW_Updates1.Count == 0)
                {
                    return;
                }

                // The alert does not stop the method. With the start after the end no record
                // matches, and the counts are rebuilt from an empty list.
                if (StartDate > endDate2)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, "The start date cannot be later than the end date.", oKString);
                }

                foreach (Task_of_FWUG s in Task_FW_Updates1)
                {
                    DateTime timeValue = new DateTime();
                    // History times use "yyyy-MM-dd HH:mm:ss", which differs from the "yyyy/MM/dd"
                    // settings format. A record whose time does not parse is skipped and not
                    // counted.
                    if (DateTime.TryParseExact(s.Time, "yyyy-MM-dd HH:mm:ss", 
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.None,
                                out timeValue))
                    {
                        if (timeValue >= StartDate && timeValue <= endDate2)
                        {
                            Task_FW_UpdatesFilter?.Add(s);
                        }
                    }
                }

                await InitialFWUpdateTimes();
            }
            finally
            {

            }
        }

        [RelayCommand]
        public async Task MoneySavedOKAsync()
        {
            // The flag is set before the event is raised, so a close handler can see that the page
            // was confirmed.
            MoneySavedPageOK = true;

            if (EnergySavedClosePageEvent != null)
            {
                EnergySavedClosePageEvent.Invoke(this, EventArgs.Empty);
            }

            await Task.CompletedTask;
        }

        #endregion

        #endregion

    }
}
