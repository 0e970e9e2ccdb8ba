using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DockNaviApp.Utils;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using RestfulAPI_Server.Web.Services;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.Views;
using SmartDockShared;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade
{
    /// <summary>
    /// 自定義升級
    /// </summary>
    public partial class CustomUpgradeViewModel : AuthorizedBaseViewModel, IQueryAttributable, IPageLoad
    {
        public bool AllDeleteSelect
        {
            get => _isChecked;
            set
            {
                try
                {
                    if (_isChecked != value)
                    {
                        if (value == true)
                        {
                            // Checking the header selects every dock in the current filtered list,
                            // not only the page shown.
                            foreach (Dock item in Filter_Docks)
                            {
                                item.UpdateData_BeSelectedToDeleteAsync(value);
                            }
                        }
                        else
                        {
                            // Clearing the header box only clears the docks if every one is still
                            // selected. If a single dock was deselected by hand, the header is
                            // switched off and the other selections are kept.
                            if (Filter_Docks.All(obj => obj.BeSelectedToDelete.Value == true) == true)
                            {
                                foreach (Dock item in Filter_Docks)
                                {
                                    item.UpdateData_BeSelectedToDeleteAsync(value);
                                }
                            }
                        }
                        _isChecked = value;
                        // should not notify all
                        OnPropertyChanged(nameof(AllDeleteSelect));
                    }
                }
                catch { }
            }
        }

        [ObservableProperty]
        private string selectModel;
        [ObservableProperty]
        private string selectFirmwarePacket;
        [ObservableProperty]
        private string selectSilentMode;

        [ObservableProperty]
        public List<Dock> all_Docks;

        public List<Dock> Filter_Docks;

        [ObservableProperty]
        public Dock select_Dock;

        [ObservableProperty]
        public Microsoft.Maui.Graphics.Color btn_Color;

        [ObservableProperty]
        public int? pageValueOfFWUpgrade;
        [ObservableProperty]
        public string pageLabelOfFWUpgrade;
        public ObservableCollection<Dock> Filter_Docks_ShowOnUI { get; set; } = new ObservableCollection<Dock>();

        /// <summary>
        /// The caller receives the result. DeviceModel.NotDefine marks a cancelled or aborted
        /// popup.
        /// </summary>
        public Action<CustomUpgradeClass> ClosePopupAction { get; set; }

        public ICommand CloseCommand { get; }

        private Dictionary<string, int> FirmwareLatestVersion = new Dictionary<string, int>();

        private FW_Manage_UI_Ver2 FW_Manage_UI_Ver2;
        private FW_Manage_UI_Packet FW_Manage_UI_Packet;

        // language
        private string Silent_Mode_On_String;
        private string Silent_Mode_Off_String;
        private string noFWPackageString;
        private string upgradableString;
        private string upToDateString;
        private string allString;
        private string warningString;
        private string okString;
        private string noOnlineDeviceString;
        private string modelString;
        private string cancelString;
        private string upgradeVersionString;
        private string silentModeString;
        private string selectModelString;
        private string selectFWUpgradeString;
        private string selectModelPlaceholder;
        private string selectVersionPlaceholder;
        private string noDockString;

        /// <summary>
        /// With neither context set, Loadede keeps the preselection derived from the listed docks.
        /// </summary>
        public CustomUpgradeViewModel()
        {
            Language_Initial();

            FW_Manage_UI_Ver2 = null;
            Btn_Color = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            CloseCommand = new Command<object>(obj =>
            {
                // Only a CustomUpgradeClass argument reaches the caller. Anything else closes
                // nothing.
                if (obj is CustomUpgradeClass val) ClosePopupAction?.Invoke(val);
            });
        }

        public CustomUpgradeViewModel(FW_Manage_UI_Ver2 fW_Manage_UI_Ver2)
        {
            Language_Initial();

            FW_Manage_UI_Ver2 = fW_Manage_UI_Ver2;
            Btn_Color = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            CloseCommand = new Command<object>(obj =>
            {
                if (obj is CustomUpgradeClass val) ClosePopupAction?.Invoke(val);
            });
        }

        public CustomUpgradeViewModel(FW_Manage_UI_Packet fW_Manage_UI_Packet)
        {
            Language_Initial();

            this.FW_Manage_UI_Packet = fW_Manage_UI_Packet;
            Btn_Color = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            CloseCommand = new Command<object>(obj =>
            {
                if (obj is CustomUpgradeClass val) ClosePopupAction?.Invoke(val);
            });
        }

        /// <summary>
        /// The number of docks shown per page.
        /// </summary>
        private const int PageSize = 5;

        private void Language_Initial()
        {
            // language
            Silent_Mode_On_String = App.LocManager["CustUpgradePage_SilentModeOn"];
            Silent_Mode_Off_String = App.LocManager["CustUpgradePage_SilentModeOff"];
            noFWPackageString = App.LocManager["DevicePage_NoFirmwarePackage"];
            upgradableString = App.LocManager["DevicePage_upgradable"];
            upToDateString = App.LocManager["DevicePage_UpToDate"];
            allString = "";
            warningString = "";
            okString = App.LocManager["WelcomPage_OK"];
            noOnlineDeviceString = App.LocManager["CustUpgradePage_NoOnlineDevices"];
            modelString = App.LocManager["DevicePage_Model"];
            cancelString = App.LocManager["StartPage_Cancel"];
            upgradeVersionString = App.LocManager["CustUpgradePage_UpgradeVersion"];
            silentModeString = App.LocManager["CustUpgradePage_SilentMode"];
            selectModelString = App.LocManager["CustUpgradePage_SelectModel"];
            selectFWUpgradeString = App.LocManager["CustUpgradePage_SelectFWUpgrade"];
            noDockString = App.LocManager["CustUpgradePage_NoDock"];

            selectModelPlaceholder = "Select a model";
            selectVersionPlaceholder = "Select upgrade version";
        }
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {

        }

        public async void Load()
        {

        }

        public async Task Loadede()
        {
            // Get latest version of firmware package
            if (FirmwareurlsService.Firmwareurls1 != null && FirmwareurlsService.Firmwareurls1.content != null && FirmwareurlsService.Firmwareurls1.content.Count > 0)
            {
                // This keeps the highest Get_VersionValue per package name. Entries with a blank
                // name or version are skipped.
                foreach (ZallaTia.Models.FirmZIP firmZIP in FirmwareurlsService.Firmwareurls1?.content)
                {
                    if (!string.IsNullOrWhiteSpace(firmZIP.version) && !string.IsNullOrWhiteSpace(firmZIP.name))
                    {
                        if (FirmwareLatestVersion.ContainsKey(firmZIP.name))
                        {
                            int ver = FirmwareLatestVersion[firmZIP.name];
                            if (FirmwareurlsService.Get_VersionValue(firmZIP.version) > ver)
                            {
                                FirmwareLatestVersion[firmZIP.name] = FirmwareurlsService.Get_VersionValue(firmZIP.version);
                            }
                        }
                        else
                        {
                            FirmwareLatestVersion[firmZIP.name] = FirmwareurlsService.Get_VersionValue(firmZIP.version);
                        }
                    }
                }
            }

            // The lists are rebuilt on every load, and the flags of all devices are cleared before
            // the docks are evaluated.
            Filter_Docks = new List<Dock>();
            All_Docks = new List<Dock>();

            // Set select to false
            await SmartDockSDK.Instance.DockNaviSite.SetAllDevicesUnselectAsync();

            foreach (Dock dock in SmartDockSDK.Instance.DockNaviSite.Docks)
            {
                // Offline check
                if (dock.MQTTStatus.Value == false)
                {
                    int LatestVer = -1;
                    // Packages are keyed by the model's real name, so the dock model is mapped
                    // before the lookup.
                    if (FirmwareLatestVersion.TryGetValue(DeviceModelHelper.Get_DeviceModelRealName(dock.Model), out var latest))
                    {
                        LatestVer = latest;
                    }
                    else
                    {
                        LatestVer = -1;
                    }
                    int DockVer = FirmwareurlsService.Get_VersionValue(dock.FirmwareMainVer);

                    // The order of these checks matters. A model with no package, including one
                    // missing from FirmwareLatestVersion (-1), is reported first. A dock version
                    // that parses to zero or less counts as upgradable. Only after that is a real
                    // comparison made: latest 120 against dock 115 is upgradable, dock 120 or
                    // above is up to date.
                    if (LatestVer <= 0)
                    {
                        await dock.UpdateData_CustomUpgradeStatusAsync(noFWPackageString);
                    }
                    else if (DockVer <= 0)
                    {
                        await dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                    }
                    else if (DockVer >= LatestVer)
                    {
                        await dock.UpdateData_CustomUpgradeStatusAsync(upToDateString);
                    }
                    else if (LatestVer > DockVer)
                    {
                        await dock.UpdateData_CustomUpgradeStatusAsync(upgradableString);
                    }

                    All_Docks.Add(dock);
                    Filter_Docks.Add(dock);
                }
            }
                
            #region Radio Box
            List<string> ModelList = All_Docks.Select(d => d.Model).Distinct().Select(m => DeviceModelHelper.Get_DeviceModelRealName(m)).ToList();
            // With exactly one model among the listed docks it is preselected, and so is the
            // packet when that model has exactly one. Otherwise the placeholders stay, which block
            // CustomUpgradeAsync.
            if(ModelList != null && ModelList.Count == 1)
            {
                SelectModel = ModelList[0];
                
                List<string> PacketList = new List<string>();
                if (FirmwareurlsService.Firmwareurls1?.content != null)
                {
                    foreach (var item in FirmwareurlsService.Firmwareurls1.content)
                    {
                        if (item.name == SelectModel)
                        {
                            // Packets are kept as name_version, the same form
                            // SelectFirmwarePacketAsync produces and Upgrade_Version returns.
                            string tempDis = item.name + "_" + item.version;
                            if (!PacketList.Contains(tempDis))
                            {
                                PacketList.Add(tempDis);
                            }
                        }
                    }
                }
                if (PacketList.Count == 1)
                {
                    SelectFirmwarePacket = PacketList[0];
                }
                else
                {
                    SelectFirmwarePacket = selectVersionPlaceholder;
                }
            }
            else
            {
                SelectModel = selectModelPlaceholder;
                SelectFirmwarePacket = selectVersionPlaceholder;
            }

            // Silent mode starts on. The line break is replaced so the stored text matches the
            // comparison made in CustomUpgradeAsync.
            SelectSilentMode = Silent_Mode_On_String.Replace("\r\n", " ");
            #endregion

            // A context passed to the constructor overrides the preselection above. If an
            // exception is thrown, the values assigned before it are kept.
            if (FW_Manage_UI_Ver2 != null)
            {
                try
                {
                    SelectModel = FW_Manage_UI_Ver2.Model;
                    SelectFirmwarePacket = FirmwareurlsService.Get_LatestVersionOfFirmware(SelectModel);
                }
                catch { }


                // With no listed docks the user is warned and the popup closes with
                // DeviceModel.NotDefine.
                if (All_Docks.Count == 0)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, noOnlineDeviceString, okString);
                    CustomUpgradeClass aa = new CustomUpgradeClass();
                    aa.DeviceModel = DeviceModel.NotDefine;
                    await Exit_This_Page(aa);
                }
            }
            else if(FW_Manage_UI_Packet != null)
            {
                try
                {
                    this.SelectModel = this.FW_Manage_UI_Packet.Model;
                    // The packet is built as Model_Version to match the entries offered in the
                    // packet sheet.
                    this.SelectFirmwarePacket = this.FW_Manage_UI_Packet.Model + "_" + this.FW_Manage_UI_Packet.Version;
                }
                catch
                { }

                if (All_Docks.Count == 0)
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, noOnlineDeviceString, okString);
                    CustomUpgradeClass aa = new CustomUpgradeClass();
                    aa.DeviceModel = DeviceModel.NotDefine;
                    await Exit_This_Page(aa);
                }
            }

            await ApplyFilter();
        }

        private async Task Exit_This_Page(CustomUpgradeClass customUpgradeClass)
        {
            // Every device's selection is cleared before the result goes back, whether the popup
            // is confirmed or cancelled.
            await SmartDockSDK.Instance.DockNaviSite.SetAllDevicesUnselectAsync();
            CloseCommand.Execute(customUpgradeClass);
        }

        [RelayCommand]
        private async Task SelectModelAsync()
        {
            // Picking the same model again keeps the chosen packet. A different model resets it to
            // the placeholder.
            string selectFirmwarePacket_Backup = SelectFirmwarePacket;
            var selectodel_Backup = SelectModel;
            // With no docks there is nothing to offer. Both selections take allString and the list
            // is refreshed without asking.
            if (All_Docks == null || All_Docks.Count == 0)
            {
                SelectModel = allString;
                SelectFirmwarePacket = allString;
                await ApplyFilter();
                return;
            }


            List<string> ModelList = All_Docks.Select(d => d.Model).Distinct().Select(m => DeviceModelHelper.Get_DeviceModelRealName(m)).ToList();
            if (ModelList == null) ModelList = new List<string>();

            string action = await Shell.Current.CurrentPage.DisplayActionSheet(modelString, cancelString, null, ModelList.ToArray());
            if (action == null || action == cancelString)
                return;

            SelectModel = action;

            if (SelectModel == selectodel_Backup)
            {
                SelectFirmwarePacket = selectFirmwarePacket_Backup;
            }
            else
            {
                SelectFirmwarePacket = selectVersionPlaceholder;
            }

            await ApplyFilter();
        }

        [RelayCommand]
        private async Task SelectFirmwarePacketAsync()
        {
            // A model must be chosen first because the packets offered are those whose name equals
            // SelectModel.
            if (string.IsNullOrWhiteSpace(SelectModel) || SelectModel == selectModelPlaceholder)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectModelString, okString);
                return;
            }

            if (FirmwareurlsService.Firmwareurls1?.content == null || FirmwareurlsService.Firmwareurls1.content.Count == 0)
            {
                return;
            }

            List<string> PacketList = new List<string>();
            foreach (var item in FirmwareurlsService.Firmwareurls1.content)
            {
                if (item.name == SelectModel)
                {
                    // The line break puts name and version on two lines in the action sheet. It is
                    // turned into "_" when the choice is stored.
                    string tempDis = item.name + "\r\n" + item.version;

                    if (!PacketList.Contains(tempDis))
                    {
                        PacketList.Add(tempDis);
                    }
                }
            }
            // If no package matches the model, no sheet is shown and the selection is unchanged.
            if (PacketList.Count == 0)
            {
                return;
            }

            string action = await Shell.Current.CurrentPage.DisplayActionSheet(upgradeVersionString, cancelString, null, PacketList.ToArray());
            if (action == null || action == cancelString)
                return;

            SelectFirmwarePacket = action.Replace("\r\n", "_");
            await ApplyFilter();
        }

        [RelayCommand]
        private async Task SelectSilentModeAsync()
        {
            List<string> modeList = new List<string>();
            modeList.Add(Silent_Mode_On_String);
            modeList.Add(Silent_Mode_Off_String);

            string action = await Shell.Current.CurrentPage.DisplayActionSheet(silentModeString, cancelString, null, modeList.ToArray());
            if (action == null || action == cancelString)
                return;

            SelectSilentMode = action.Replace("\r\n", " ");
        }

        [RelayCommand]
        private async Task CustomUpgradeAsync()
        {
            CustomUpgradeClass customUpgradeClass = new CustomUpgradeClass();

            if (string.IsNullOrWhiteSpace(SelectModel) || SelectModel == selectModelPlaceholder)
            {
                await Application.Current?.MainPage?.DisplayAlert(warningString, selectModelString, okString);
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectFirmwarePacket) || SelectFirmwarePacket == selectVersionPlaceholder)
            {
                await Application.Current?.MainPage?.DisplayAlert(warningString, selectFWUpgradeString, okString);
                return;
            }

            try
            {
                customUpgradeClass.DeviceModel = DeviceModelHelper.Get_DeviceModel_From_String(SelectModel);
            }
            catch { }
            customUpgradeClass.Upgrade_Version = SelectFirmwarePacket; // Output is modelName_version
            // The flag is true only when the stored text equals the "on" text with the same
            // replacement applied.
            customUpgradeClass.Silent_Mode = SelectSilentMode == Silent_Mode_On_String.Replace("\r\n", " ");

            // The result holds only selected docks whose real model name equals SelectModel.
            // Selected docks of other models are left out.
            foreach (var dock in all_Docks)
            {
                if (dock.BeSelectedToDelete.Value == false)
                    continue;

                if (DeviceModelHelper.Get_DeviceModelRealName(dock.Model) != SelectModel)
                    continue;

                customUpgradeClass.Docks.Add(dock);
            }

            if (customUpgradeClass.Docks == null || customUpgradeClass.Docks.Count == 0)
            {
                await Application.Current?.MainPage?.DisplayAlert(warningString, noDockString + SelectModel + ".", okString);
                return;
            }

            // The docks are collected before Exit_This_Page clears every device's selection, so
            // this order must stay.
            await Exit_This_Page(customUpgradeClass);
        }
        [RelayCommand]
        private async Task CancelAsync()
        {
            CustomUpgradeClass customUpgradeClass = new CustomUpgradeClass();
            customUpgradeClass.DeviceModel = DeviceModel.NotDefine;
            await Exit_This_Page(customUpgradeClass);
        }

        private bool _isChecked;

        [RelayCommand]
        public async Task SelectDocksAsync()
        {
        }

        private Task ApplyFilter()
        {
            try
            {
                // Without both a model and a packet the list is empty. The packet only has to be
                // present; the docks are filtered by model alone.
                if (string.IsNullOrWhiteSpace(SelectModel) || SelectModel == selectModelPlaceholder ||
                    string.IsNullOrWhiteSpace(SelectFirmwarePacket) || SelectFirmwarePacket == selectVersionPlaceholder)
                {
                    Filter_Docks = new List<Dock>();
                }
                else
                {
                    Filter_Docks = All_Docks.Where(item => DeviceModelHelper.Get_DeviceModelRealName(item.Model) == SelectModel)
                                            .ToList();
                }

                // Any change of selection starts again from page 1.
                PageValueOfFWUpgrade = 1;
                RefreshPageSwitcher(1);
            }
            catch { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// This re-renders the page held in PageValueOfFWUpgrade. It does nothing until Loadede has
        /// built Filter_Docks.
        /// </summary>
        public void PageSwitcherEntry()
        {
            if (Filter_Docks == null) return;
            RefreshPageSwitcher(PageValueOfFWUpgrade);
        }

        private void RefreshPageSwitcher(int? pageValue)
        {
            // The work runs on the main thread because it replaces the contents of
            // Filter_Docks_ShowOnUI, the collection the view shows.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // A null page or an empty filtered list resets the pager to page 1 of "1 / 1"
                    // and empties the shown rows.
                    if (pageValue == null || Filter_Docks == null || Filter_Docks.Count == 0)
                    {
                        PageValueOfFWUpgrade = 1;
                        PageLabelOfFWUpgrade = "1 / 1";
                        Filter_Docks_ShowOnUI?.Clear();
                        return;
                    }

                    // Decimal division keeps the fraction so Math.Ceiling can round up: 12 docks
                    // with PageSize 5 give 2.4, so 3 pages, and page 3 skips 10 and shows the last
                    // 2.
                    var totalPages = Math.Ceiling((decimal)Filter_Docks.Count / PageSize);

                    if (pageValue < 1)
                    {
                        PageValueOfFWUpgrade = 1;
                    }
                    else if (pageValue > totalPages)
                    {
                        PageValueOfFWUpgrade = (int)totalPages;
                    }
                    else
                    {
                        PageValueOfFWUpgrade = pageValue.Value;
                    }

                    PageLabelOfFWUpgrade = $"{PageValueOfFWUpgrade} / {totalPages.ToString("0")}";

                    var currentPage = PageValueOfFWUpgrade!.Value;

                    var skipCount = (currentPage - 1) * PageSize;
                    if (Filter_Docks_ShowOnUI == null) Filter_Docks_ShowOnUI = new ObservableCollection<Dock>();
                    else
                        Filter_Docks_ShowOnUI?.Clear();

                    foreach (var item in Filter_Docks.Skip(skipCount)
                        .Take(PageSize))
                    {
                        Filter_Docks_ShowOnUI?.Add(item);
                    }
                }
                catch { }
            });
        }

        [RelayCommand]
        public void PreviousPage()
        {
            PageValueOfFWUpgrade = PageValueOfFWUpgrade - 1;
            RefreshPageSwitcher(PageValueOfFWUpgrade);
        }

        [RelayCommand]
        public void NextPage()
        {
            // RefreshPageSwitcher clamps a value past the last page.
            PageValueOfFWUpgrade = PageValueOfFWUpgrade + 1;
            RefreshPageSwitcher(PageValueOfFWUpgrade);
        }
    }
}
