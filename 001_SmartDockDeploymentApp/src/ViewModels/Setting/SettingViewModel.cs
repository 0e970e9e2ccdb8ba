using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.ViewModels.Setting;

public partial class SettingViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    [ObservableProperty]
    private bool pageSelectLine = true;
    [ObservableProperty]
    public bool? pageButtonVisble;
    [ObservableProperty]
    public float? leavePageOpacity;
    /// <summary>
    /// Time of the last Loaded call. It stays DateTime.MinValue until then, which lets navigation
    /// pass the 0.1 s guard.
    /// </summary>
    private DateTime DateTime_Loaded;
    [ObservableProperty]
    public bool isSavePINBtn1Visible = true;
    [ObservableProperty]
    public bool isSavePINBtn2Visible = false;
    [ObservableProperty]
    public int btn_Power_CornerRadius = 6;
    [ObservableProperty]
    public Color btn_EnergyFontColor = Colors.Gray;
    [ObservableProperty]
    public Color btn_LicenseFontColor = Colors.Gray;
    [ObservableProperty]
    public Color btn_PinFontColor = Colors.Gray;
    [ObservableProperty]
    public Color btn_BackupFontColor = Colors.Gray;
    [ObservableProperty]
    public Color btn_USBManageFontColor = Colors.Gray;
    /// <summary>
    /// Plain field, not observable. InitializeAsync replaces the gray default with the brand color.
    /// </summary>
    public Color NonSeleceFontColor = Colors.Gray;
    [ObservableProperty]
    public Color energy_Btn_Color;
    [ObservableProperty]
    public Color license_Btn_Color;
    [ObservableProperty]
    public Color pin_Btn_Color;
    [ObservableProperty]
    public Color backup_Btn_Color;
    [ObservableProperty]
    public Color uSBManagement_Btn_Color;
    [ObservableProperty]
    public bool? show_Power_Table;
    [ObservableProperty]
    public bool? show_License_Table;
    [ObservableProperty]
    public bool? show_Pin_Table;
    [ObservableProperty]
    public bool? show_Backup_Table;
    [ObservableProperty]
    public bool? show_USBManagement_Table;
    [ObservableProperty]
    public Color oneMinute_TextColor_Color;
    [ObservableProperty]
    public Color oneMinute_BackgroundColor_Color;
    [ObservableProperty]
    public Color fiveMinute_TextColor_Color;
    [ObservableProperty]
    public Color fiveMinute_BackgroundColor_Color;
    [ObservableProperty]
    public Color tenMinute_TextColor_Color;
    [ObservableProperty]
    public Color tenMinute_BackgroundColor_Color;
    [ObservableProperty]
    public Color twentyMinute_TextColor_Color;
    [ObservableProperty]
    public Color twentyMinute_BackgroundColor_Color;
    [ObservableProperty]
    public Color thirtyMinute_TextColor_Color;
    [ObservableProperty]
    public Color thirtyMinute_BackgroundColor_Color;
    [ObservableProperty]
    public Color oneHour_TextColor_Color;
    [ObservableProperty]
    public Color oneHour_BackgroundColor_Color;
    [ObservableProperty]
    public Color never_TextColor_Color;
    [ObservableProperty]
    public Color never_BackgroundColor_Color;
    [ObservableProperty]
    public string? deviceCapacity;
    [ObservableProperty]
    public string? licenseKeyFromEntry;
    /// <summary>
    /// Raised after a language switch, once this view model's strings have been reloaded.
    /// </summary>
    public event EventHandler? LanguageEvent;
    [ObservableProperty]
    private string? selectLanguage;
    [ObservableProperty]
    public bool? licenseKeyFunctionEnable;
    [ObservableProperty]
    private string img_Logo_Device_IMG;
    [ObservableProperty]
    private Thickness imgLogo_Margin;
    [ObservableProperty]
    private int imgLogo_Height;
    [ObservableProperty]
    private int imgLogo_Width;

    [ObservableProperty]
    private string img_Btn_Setting_IMG;
    [ObservableProperty]
    public Color btn_Color;
    [ObservableProperty]
    private int savePINPosition = 0;
    [ObservableProperty]
    private string entryOldPIN;
    [ObservableProperty]
    private string entrNewPIN;
    [ObservableProperty]
    private string entryNewPINAgain;
    [ObservableProperty]
    private bool oldPasswordEntryEnable;
    [ObservableProperty]
    private string oldPasswordEntryPlaceholder;
    [ObservableProperty]
    public Color borderColor;
    [ObservableProperty]
    private bool isBlockListToggled;
    [ObservableProperty]
    private GridLength rowPowerSavingHeight=new GridLength(1, GridUnitType.Star);
    [ObservableProperty]
    private GridLength rowPinHeight = GridLength.Auto;
    [ObservableProperty]
    private GridLength rowLicenseHeight = GridLength.Auto;
    [ObservableProperty]
    private bool pinEnableVisible;

    private string navigationErrorString;
    private string oKString;
    private string cancelString;
    private string successString;
    private string failedString;
    private string enterLicensekeyString;
    private string jsonFailString;
    private string actionFailString;
    private string brandNameString;
    private string timestempFailString;
    private string computerIDFailString;
    private string noRequestRecordsString;
    private string notFoundDatabaseString;
    private string requestActivatedString;
    private string requestTransferredString;
    private string warningString;
    private string licenseKeyNotUpgradeInfo1String;
    private string orignalCapacityString;
    private string licenseKeyCapacityString;
    private string doYouContinueString;
    private string devicesExceedsAllowedNumberString;
    private string appCloseString;
    private string importSuccessfulString;
    private string capacityFromString;
    private string toString;
    private string importFailString;
    private string transferRequestInfoString;
    private string transferRequestUnsuccessfulString;
    private string transferRequestUnsuccessful2String;
    private string englishString;
    private string franchString;
    private string languageString;
    private string enterYourPINString;
    private string oldPINIsIncorrectString;
    private string successfulString;
    private string pinCannotBeEmptyString;
    private string newPINNotMatchString;
    private string newPINFailString;
    private string newPINLondFailString;
    private string enterOldPasswordString;
    private string enableOLDPINString;
    private string fileNameString;
    private string saveString;

    [ObservableProperty]
    private bool dashboard_IsVisible;
    [ObservableProperty]
    private bool oSD_IsVisible;

    [ObservableProperty]
    public Color btn_ClickBColor;
    [ObservableProperty]
    public Color btn_ClickFColor;

    /// <summary>
    /// Set while a navigation fade runs. Shared by all four navigation commands.
    /// </summary>
    private bool gotoAsyncing;

    public SettingViewModel()
    {
        // Btn_Color must be set before InitializeViewModel, which copies it into the selected
        // tab's font color.
        Btn_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        // InitializeAsync finishes synchronously, so every value it sets is in place when the
        // constructor continues.
        InitializeViewModel();
        ImgLogo_Margin = Utils.UserInterfaceFunction.WelcomPageWording1.Img_Logo_Margin;
        ImgLogo_Height = Utils.UserInterfaceFunction.WelcomPageWording1.ImgLogo_Height;
        ImgLogo_Width = Utils.UserInterfaceFunction.WelcomPageWording1.ImgLogo_Width;
        Img_Logo_Device_IMG = Utils.ImageofUIHandler.GetImagePath("img_logo.png");
        Img_Btn_Setting_IMG=Utils.ImageofUIHandler.GetImagePath("img_setting_on.png");
        // Strings load before the culture check, which picks the matching label. Cultures other
        // than fr-FR and en-US leave SelectLanguage null.
        Language_Initial();
        if (App.LocManager.CurrentCulture == "fr-FR")
        {
            SelectLanguage = franchString;
        }
        else if (App.LocManager.CurrentCulture == "en-US")
        {
            SelectLanguage = englishString;
        }
        Btn_ClickBColor = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.BtnClick_Color);
        Btn_ClickFColor = Color.FromArgb("#000000");
        PageSelectLine = Utils.UserInterfaceFunction.WelcomPageWording1.PageSelectLineVisable;
    }
    /// <summary>
    /// Re-reads every localized string. It runs again after a language switch, so a new string must
    /// be added here to follow the language.
    /// </summary>
    private void Language_Initial()
    {
        this.navigationErrorString = App.LocManager["DevicePage_NavigationError"];
        this.oKString = App.LocManager["WelcomPage_OK"];
        this.cancelString = App.LocManager["StartPage_Cancel"];
        this.successString = App.LocManager["AutoScanPage_Success"];
        this.failedString = App.LocManager["DevicePage_Failed"];
        this.enterLicensekeyString = App.LocManager["AutoScanPage_EnterLicensekey"];
        this.jsonFailString = App.LocManager["AutoScanPage_JsonFail"];
        this.actionFailString = App.LocManager["AutoScanPage_ActionFail"];
        this.brandNameString = App.LocManager["AutoScanPage_BrandNameFail"];
        this.timestempFailString = App.LocManager["AutoScanPage_TimestempFail"];
        this.computerIDFailString = App.LocManager["AutoScanPage_ComputerFail"];
        this.noRequestRecordsString = App.LocManager["AutoScanPage_NoRequestRecords"];
        this.notFoundDatabaseString = App.LocManager["AutoScanPage_NotFoundDatabase"];
        this.requestActivatedString = App.LocManager["AutoScanPage_RequestActivated"];
        this.requestTransferredString = App.LocManager["AutoScanPage_RequestTransferred"];
        // Warning dialogs get an empty title.
        this.warningString = "";
        this.licenseKeyNotUpgradeInfo1String = App.LocManager["AutoScanPage_LicenseKeyNotUpgradeInfo1"];
        this.orignalCapacityString = App.LocManager["AutoScanPage_OrignalCapacity"];
        this.licenseKeyCapacityString = App.LocManager["AutoScanPage_LicenseKeyCapacity"];
        this.doYouContinueString = App.LocManager["AutoScanPage_DoYouContinue"];
        this.devicesExceedsAllowedNumberString = App.LocManager["AutoScanPage_DevicesExceedsAllowedNumber"];
        this.appCloseString = App.LocManager["AutoScanPage_APPClose"];
        this.importSuccessfulString = App.LocManager["AutoScanPage_ImportSuccessful"];
        this.capacityFromString = App.LocManager["AutoScanPage_CapacityFrom"];
        this.toString = App.LocManager["AutoScanPage_To"];
        this.importFailString = App.LocManager["AutoScanPage_ImportFail"];
        this.transferRequestInfoString = App.LocManager["AutoScanPage_TransferRequestInfo"];
        this.transferRequestUnsuccessfulString = App.LocManager["AutoScanPage_TransferRequestUnsuccessful"];
        this.transferRequestUnsuccessful2String = App.LocManager["AutoScanPage_TransferRequestUnsuccessful2"];
        this.englishString = App.LocManager["SettingPage_English"];
        this.franchString = App.LocManager["SettingPage_Franch"];
        this.languageString = App.LocManager["SettingPage_Language"];
        this.enterYourPINString = App.LocManager["SettingPage_EnterYourPIN"];
        this.oldPINIsIncorrectString = App.LocManager["SettingPage_OldPINIsIncorrect"];
        this.successfulString = App.LocManager["DevicePage_Successful"];
        this.pinCannotBeEmptyString = App.LocManager["SettingPage_PinCannotBeEmpty"];
        this.newPINNotMatchString = App.LocManager["SettingPage_NewPINNotMatch"];
        this.newPINFailString = App.LocManager["SettingPage_NewPINFail"];
        this.newPINLondFailString = App.LocManager["SettingPage_NewPINLondFail"];
        this.enterOldPasswordString = App.LocManager["SettingPage_EnterOldPassword"];
        this.enableOLDPINString = App.LocManager["SettingPage_EnterOLDPIN"];
        this.fileNameString = App.LocManager["DevicePage_FileName"];
        this.saveString = App.LocManager["DevicePage_Save"];
    }

    public bool PinCheckIsEnabled
    {
        get => _isEnabled;
        set
        {
            // Only a value that differs from the stored one raises change notification and moves
            // the save button through OnEnableChanged.
            if (_isEnabled != value)
            {
                // With ForcePinCheck set, any assignment stores true, so the check cannot be
                // switched off. Assigning false while true is stored still passes the inequality
                // test and raises PropertyChanged with true, which pushes a bound toggle back on.
                _isEnabled = value || Utils.PinCheck.ForcePinCheck;
                OnPropertyChanged(nameof(PinCheckIsEnabled));
                OnEnableChanged();                
            }
        }
    }


    /// <summary>
    /// Keeps SavePINPosition in step with the PIN toggle: 5 when enabled, 0 when disabled.
    /// </summary>
    private void OnEnableChanged()
    {
        if (_isEnabled)
        {

            SavePINPosition = 5;            
        }
        else
        {
            SavePINPosition = 0;
        }
    }

    /// <summary>
    /// Backing field for PinCheckIsEnabled.
    /// </summary>
    private bool _isEnabled;
    /// <summary>
    /// Resets the page state each time the page appears.
    /// </summary>
    public void Loaded()
    {
        // Undoes the fade left by DisappearPage.
        LeavePageOpacity = 1f;
        // Starts the 0.1 s window in which navigation taps are ignored.
        DateTime_Loaded = DateTime.Now;

        PageButtonVisble = true;
        DeviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString();
        LicenseKeyFunctionEnable = SmartDockShared.Models.DeviceModelHelper.LicenseKeyEnable;
        Set_Power_Button_Color();
        // Goes through the setter, so ForcePinCheck still applies.
        PinCheckIsEnabled = Utils.PinCheck.PinCheck1.Enable;
        EntryOldPIN = "";
        EntrNewPIN = "";
        EntryNewPINAgain = "";
        // With no stored PIN there is nothing to confirm, so the old-PIN entry is disabled and
        // shows "----".
        if (string.IsNullOrEmpty(Utils.PinCheck.PinCheck1.PinCode))
        {
            OldPasswordEntryEnable = false;
            OldPasswordEntryPlaceholder = "----";
        }
        else
        {
            OldPasswordEntryEnable = true;
            OldPasswordEntryPlaceholder = enableOLDPINString;
        }
        // A forced PIN check hides the toggle.
        if (Utils.PinCheck.ForcePinCheck)
        {
            PinEnableVisible = false;
        }
        else
            PinEnableVisible = true;
    }
    /// <summary>
    /// Highlights the one idle-time button matching IdlingTime in seconds: 60, 300, 600, 1200, 1800
    /// or 3600. Any other value, 0 included, highlights Never.
    /// </summary>
    private Task Set_Power_Button_Color()
    {
        // Every button is reset first so exactly one stays highlighted.
        OneMinute_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        OneMinute_BackgroundColor_Color = Colors.White;

        FiveMinute_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        FiveMinute_BackgroundColor_Color = Colors.White;

        TenMinute_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        TenMinute_BackgroundColor_Color = Colors.White;

        TwentyMinute_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        TwentyMinute_BackgroundColor_Color = Colors.White;

        ThirtyMinute_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        ThirtyMinute_BackgroundColor_Color = Colors.White;

        OneHour_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        OneHour_BackgroundColor_Color = Colors.White;

        Never_TextColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        Never_BackgroundColor_Color = Colors.White;

        if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 60)
        {
            OneMinute_TextColor_Color = Colors.White;
            OneMinute_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 300)
        {
            FiveMinute_TextColor_Color = Colors.White;
            FiveMinute_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 600)
        {
            TenMinute_TextColor_Color = Colors.White;
            TenMinute_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 1200)
        {
            TwentyMinute_TextColor_Color = Colors.White;
            TwentyMinute_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 1800)
        {
            ThirtyMinute_TextColor_Color = Colors.White;
            ThirtyMinute_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else if (RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime == 3600)
        {
            OneHour_TextColor_Color = Colors.White;
            OneHour_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        else
        {
            Never_TextColor_Color = Colors.White;
            Never_BackgroundColor_Color = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        }
        return Task.CompletedTask;
    }
    async void InitializeViewModel()
    {
        await InitializeAsync();
    }

    /// <summary>
    /// Applies the brand styling and opens on the power-saving tab.
    /// </summary>
    private Task InitializeAsync()
    {
        string BorderC1;
        int Btn_Power_CornerR;
        string NonSeletedFontColor;
        // The brand values arrive as two hex color strings and a corner radius.
        BrandManagerNS.BrandManager.Get_SettingPage_Param(out BorderC1, out Btn_Power_CornerR, out NonSeletedFontColor);

        BorderColor = Color.FromArgb(BorderC1);
        Btn_Power_CornerRadius = Btn_Power_CornerR;
        // Set before the font colors below, which copy it.
        NonSeleceFontColor = Color.FromArgb(NonSeletedFontColor);


        Energy_Btn_Color = Color.FromArgb("#F5F5F5");
        License_Btn_Color = Colors.Transparent;
        Pin_Btn_Color = Colors.Transparent;
        Backup_Btn_Color = Colors.Transparent;
        USBManagement_Btn_Color = Colors.Transparent;
        Btn_EnergyFontColor = Btn_Color;
        Btn_LicenseFontColor = NonSeleceFontColor;
        Btn_PinFontColor = NonSeleceFontColor;
        Btn_BackupFontColor = NonSeleceFontColor;
        Btn_USBManageFontColor = NonSeleceFontColor;
        Show_Power_Table = true;
        Show_License_Table = false;
        Show_Pin_Table = false;
        Show_Backup_Table = false;
        Show_USBManagement_Table = false;
        LicenseKeyFromEntry = "";
        Dashboard_IsVisible = RestfulAPI_SimDatabase.SimulationDatabase.DashboardEnable;
        OSD_IsVisible= RestfulAPI_SimDatabase.SimulationDatabase.OSDEnable;
        // The selected tab's row takes the remaining space (one star). The other rows size to
        // their content.
        RowPowerSavingHeight = new GridLength(1, GridUnitType.Star);
        RowPinHeight = GridLength.Auto;
        RowLicenseHeight = GridLength.Auto;

        return Task.CompletedTask;
    }


    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {

    }

    /// <summary>
    /// Fades the page out, then requests the home page through MessagingCenter. A failure to send
    /// is shown as an alert.
    /// </summary>
    [RelayCommand]
    private async Task GotoDevicePageAsync()
    {
        // Taps within 0.1 s of Loaded are ignored.
        if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1)
        {
            return;
        }
        // Blocks a second navigation while the fade runs. The flag is cleared before the message
        // is sent.
        if (gotoAsyncing)
        {
            return;
        }
        gotoAsyncing = true;

        // Hiding the buttons keeps them from being tapped during the fade. Loaded shows them
        // again.
        PageButtonVisble = false;
        await DisappearPage();
        gotoAsyncing = false;
        try
        {
            MessagingCenter.Send<SettingViewModel>((SettingViewModel)this, "NavigateToHome");
        }
        catch (Exception e)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                return Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, e.Message, oKString);
            });
        }
    }
    /// <summary>
    /// Same guards and fade as GotoDevicePageAsync, then sends "NavigateToDashboard".
    /// </summary>
    [RelayCommand]
    private async Task GotoDashboardAsync()
    {
        if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1)
        {
            return;
        }
        if (gotoAsyncing)
        {
            return;
        }
        gotoAsyncing = true;

        PageButtonVisble = false;
        await DisappearPage();
        gotoAsyncing = false;
        try
        {
            MessagingCenter.Send<SettingViewModel>((SettingViewModel)this, "NavigateToDashboard");
        }
        catch (Exception e)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                return Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, e.Message, oKString);
            });
        }
    }

    /// <summary>
    /// Same guards and fade as GotoDevicePageAsync, then sends "NavigateToFWUpgradePage".
    /// </summary>
    [RelayCommand]
    private async Task GotoFWPageAsync()
    {
        if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1)
        {
            return;
        }
        if (gotoAsyncing)
        {
            return;
        }
        gotoAsyncing = true;

        PageButtonVisble = false;
        await DisappearPage();
        gotoAsyncing = false;
        try
        {
            MessagingCenter.Send<SettingViewModel>((SettingViewModel)this, "NavigateToFWUpgradePage");
        }
        catch (Exception e)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                return Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, e.Message, oKString);
            });
        }
    }

    /// <summary>
    /// Same guards and fade as GotoDevicePageAsync, then sends "NavigateToOSDPage".
    /// </summary>
    [RelayCommand]
    private async Task GotoOSDPageAsync()
    {
        if ((DateTime.Now - DateTime_Loaded).TotalSeconds < 0.1)
        {
            return;
        }
        if (gotoAsyncing)
        {
            return;
        }
        gotoAsyncing = true;

        PageButtonVisble = false;
        await DisappearPage();
        gotoAsyncing = false;
        try
        {
            MessagingCenter.Send<SettingViewModel>((SettingViewModel)this, "NavigateToOSDPage");
        }
        catch (Exception e)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                return Shell.Current.CurrentPage.DisplayAlert(navigationErrorString, e.Message, oKString);
            });
        }
    }
    private async Task DisappearPage()
    {
        DateTime dateTime = DateTime.Now;
        int _delay = 20;
        float _sec = 0.15f;
        // Fraction of opacity removed per frame. One frame every 20 ms over 0.15 s gives 7.5
        // frames, so scale = 1 / 7.5 ≈ 0.133.
        float scale = 1f / (_sec / (_delay / 1000f));

        float _opacity = 1f;
        // Runs about eight frames. _opacity goes 1.0, 0.867, … 0.067, and then -0.067 ends the
        // loop. The published values are 0.05 lower (0.95 down to about 0.017) and clamped at 0.
        while (_opacity >= 0f)
        {
            // If the frames take more than 1.15 s in total (0.15 s plus one second of slack),
            // opacity jumps straight to 0 and the loop stops.
            if ((DateTime.Now - dateTime).TotalSeconds > _sec + 1)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.LeavePageOpacity = 0;
                });
                break;
            }
            // Copied into a local so each queued main-thread callback sets its own frame's value,
            // not whatever _opacity holds when the callback runs.
            float value = Math.Max(0, _opacity - 0.05f);
            // Posted without waiting, so the loop's pace comes from Task.Delay alone. The updates
            // apply on the main thread in the order they were posted.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.LeavePageOpacity = value;
            });
            await Task.Delay(_delay);
            _opacity -= scale;
        }
        // Short extra pause after the last frame before the caller sends its navigation message.
        await Task.Delay(10);
    }

    /// <summary>
    /// Each tab command sets the same fields. Exactly one tab gets the #F5F5F5 background, the
    /// Btn_Color font and a visible table.
    /// </summary>
    [RelayCommand]
    private async Task Energy_SavingAsync()
    {
        Energy_Btn_Color = Color.FromArgb("#F5F5F5");
        License_Btn_Color = Colors.Transparent;
        Pin_Btn_Color = Colors.Transparent;
        Backup_Btn_Color = Colors.Transparent;
        USBManagement_Btn_Color = Colors.Transparent;
        Btn_EnergyFontColor = Btn_Color;
        Btn_LicenseFontColor = NonSeleceFontColor;
        Btn_PinFontColor = NonSeleceFontColor;
        Btn_BackupFontColor = NonSeleceFontColor;
        Btn_USBManageFontColor = NonSeleceFontColor;
        Show_Power_Table = true;
        Show_License_Table = false;
        Show_Pin_Table = false;
        Show_Backup_Table = false;
        Show_USBManagement_Table = false;

        RowPowerSavingHeight = new GridLength(1, GridUnitType.Star);
        RowPinHeight = GridLength.Auto;
        RowLicenseHeight = GridLength.Auto;
        await Task.CompletedTask;
    }


    [RelayCommand]
    private async Task License_ManageAsync()
    {
        Energy_Btn_Color = Colors.Transparent;
        License_Btn_Color = Color.FromArgb("#F5F5F5");
        Pin_Btn_Color = Colors.Transparent;
        Backup_Btn_Color = Colors.Transparent;
        USBManagement_Btn_Color = Colors.Transparent;
        Btn_EnergyFontColor = NonSeleceFontColor;
        Btn_LicenseFontColor = Btn_Color;
        Btn_PinFontColor = NonSeleceFontColor;
        Btn_BackupFontColor = NonSeleceFontColor;
        Btn_USBManageFontColor = NonSeleceFontColor;
        Show_Power_Table = false;
        Show_License_Table = true;
        Show_Pin_Table = false;
        Show_Backup_Table = false;
        Show_USBManagement_Table = false;

        RowPowerSavingHeight = GridLength.Auto;
        RowPinHeight = GridLength.Auto;
        RowLicenseHeight = new GridLength(1, GridUnitType.Star);
        await Task.CompletedTask;
    }
    [RelayCommand]
    private async Task PINSettingAsync()
    {
        Energy_Btn_Color = Colors.Transparent;
        License_Btn_Color = Colors.Transparent;
        Pin_Btn_Color = Color.FromArgb("#F5F5F5");
        Backup_Btn_Color = Colors.Transparent;
        USBManagement_Btn_Color = Colors.Transparent;
        Btn_EnergyFontColor = NonSeleceFontColor;
        Btn_LicenseFontColor = NonSeleceFontColor;
        Btn_PinFontColor = Btn_Color;
        Btn_BackupFontColor = NonSeleceFontColor;
        Btn_USBManageFontColor = NonSeleceFontColor;
        Show_Power_Table = false;
        Show_License_Table = false;
        Show_Pin_Table = true;
        Show_Backup_Table = false;
        Show_USBManagement_Table = false;

        // Same PIN form reset as in Loaded.
        PinCheckIsEnabled = Utils.PinCheck.PinCheck1.Enable;
        EntryOldPIN = "";
        EntrNewPIN = "";
        EntryNewPINAgain = "";
        if (string.IsNullOrEmpty(Utils.PinCheck.PinCheck1.PinCode))
        {
            OldPasswordEntryEnable = false;
            OldPasswordEntryPlaceholder = "----";
        }
        else
        {
            OldPasswordEntryEnable = true;
            OldPasswordEntryPlaceholder = enableOLDPINString;
        }

        RowPowerSavingHeight = GridLength.Auto;
        RowPinHeight = new GridLength(1, GridUnitType.Star);
        RowLicenseHeight = GridLength.Auto;
        await Task.CompletedTask;
    }
    [RelayCommand]
    private async Task BackupAsync()
    {
        Energy_Btn_Color = Colors.Transparent;
        License_Btn_Color = Colors.Transparent;
        Pin_Btn_Color = Colors.Transparent;
        Backup_Btn_Color = Color.FromArgb("#F5F5F5");
        USBManagement_Btn_Color = Colors.Transparent;
        Btn_EnergyFontColor = NonSeleceFontColor;
        Btn_LicenseFontColor = NonSeleceFontColor;
        Btn_PinFontColor = NonSeleceFontColor;
        Btn_BackupFontColor = Btn_Color;
        Btn_USBManageFontColor = NonSeleceFontColor;
        Show_Power_Table = false;
        Show_License_Table = false;
        Show_Pin_Table = false;
        Show_Backup_Table = true;
        Show_USBManagement_Table = false;

        await Task.CompletedTask;
    }
    [RelayCommand]
    private async Task USBManagementAsync()
    {
        Energy_Btn_Color = Colors.Transparent;
        License_Btn_Color = Colors.Transparent;
        Pin_Btn_Color = Colors.Transparent;
        Backup_Btn_Color = Colors.Transparent;
        USBManagement_Btn_Color = Color.FromArgb("#F5F5F5");
        Btn_EnergyFontColor = NonSeleceFontColor;
        Btn_LicenseFontColor = NonSeleceFontColor;
        Btn_PinFontColor = NonSeleceFontColor;
        Btn_BackupFontColor = NonSeleceFontColor;
        Btn_USBManageFontColor = Btn_Color;
        Show_Power_Table = false;
        Show_License_Table = false;
        Show_Pin_Table = false;
        Show_Backup_Table = false;
        Show_USBManagement_Table = true;

        await Task.CompletedTask;
    }

    /// <summary>
    /// sec is the idle time in seconds, as a string. Text that is not a number becomes 0, which
    /// Set_Power_Button_Color shows as Never.
    /// </summary>
    [RelayCommand]
    private async Task PowerDownIdlingTimeAsync(string sec)
    {
        try
        {
            RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime = Convert.ToInt32(sec);
        }
        catch
        {
            RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.IdlingTime = 0;
        }

        try
        {
            // The buttons update before the write, so they show the new choice even if saving
            // fails.
            await Set_Power_Button_Color();
            string jsonstring = Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1, Newtonsoft.Json.Formatting.Indented);

            // Any failure writing the file or syncing the docks is swallowed. The in-memory
            // IdlingTime keeps the new value.
            System.IO.File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_Path, jsonstring);
            await SmartDockShared.SmartDockSDK.Instance.Set_Async_to_All_Dock();
        }
        catch
        {

        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes an encrypted upgrade request to a folder the user picks. It also records the request
    /// locally so a later license key can be matched to it by id.
    /// </summary>
    [RelayCommand]
    private async Task UpgradeRequestAsync()
    {
        try
        {
            // A cancelled picker yields null, which becomes an empty path and ends the command
            // quietly.
            string? folderResultPath = await Utils.CrossPlatformFilePicker.PickFolderAsync() ?? "";
            if (string.IsNullOrEmpty(folderResultPath))
            {
                return;
            }

            RestfulAPI_Server.Utils.DockNaviKeyClass request = new RestfulAPI_Server.Utils.DockNaviKeyClass();
            // A fresh GUID per request. LicenseKeyImportAsync finds the record by this id.
            request.id = Guid.NewGuid().ToString();
            request.action = RestfulAPI_Server.Utils.LicensKeyAction.UpgradeRequest.ToString();
            request.deviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity;
            request.brandName = SmartDockShared.Models.DeviceModelHelper.BrandName;
            request.ComputerID = RestfulAPI_SimDatabase.SimulationDatabase.ComputerID;
            request.time = DateTimeOffset.Now.ToUnixTimeSeconds();

            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            // The request file is written before the record is added, so a failed write leaves no
            // record behind.
            File.WriteAllText(Path.Combine(folderResultPath, "UpgradeRequesLicense.cfg"), encString);

            // The record is added in memory before the list is saved. If that save throws, the
            // record exists only in memory.
            RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Add(new RestfulAPI_Server.Utils.DockNaviKeyRecordClass(request));

            encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);

            await Shell.Current.CurrentPage.DisplayAlert("", successString, oKString);
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, e.Message, oKString);
            return;
        }
    }
    /// <summary>
    /// Imports a license key file that answers an earlier upgrade request. After every check
    /// passes, it activates the request and closes the app. Each failed check throws with a
    /// localized text, which the catch shows after importFailString.
    /// </summary>
    [RelayCommand]
    private async Task LicenseKeyImportAsync()
    {
        try
        {
            FileResult? fileResult = null;
            PickOptions options = new PickOptions()
            {
                PickerTitle = "Select a .key file",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".key" } },
                { DevicePlatform.MacCatalyst, new[] { "public.text" } },
                { DevicePlatform.iOS, new[] { "public.text" } },
                { DevicePlatform.Android, new[] { "text/plain" } },
                }),
            };
            fileResult = await Utils.CrossPlatformFilePicker.PickFileAsync(options);

            if (fileResult != null && fileResult.FullPath != null)
            {
                LicenseKeyFromEntry = File.ReadAllText(fileResult.FullPath);
            }
            else
                return;

            // An empty or whitespace-only file is rejected before any decryption.
            if (string.IsNullOrWhiteSpace(LicenseKeyFromEntry))
            {
                throw new Exception(enterLicensekeyString);
            }
            string licenseText = LicenseKeyFromEntry;

            // The key text is decrypted with the license public key. Text that fails to decrypt or
            // to parse throws and lands in the catch below.
            string decString = RestfulAPI_Server.Utils.RSA_Manager.RSADecryptWithPublicKey(licenseText, RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License);

            RestfulAPI_Server.Utils.DockNaviKeyClass licenseData_New = Newtonsoft.Json.JsonConvert.DeserializeObject<RestfulAPI_Server.Utils.DockNaviKeyClass>(decString);

            if (licenseData_New == null)
            {
                throw new Exception(jsonFailString);
            }

            // A key must carry the UpgradeRequest action. Any other action is rejected, and its
            // value is appended to the message.
            if (licenseData_New.action != RestfulAPI_Server.Utils.LicensKeyAction.UpgradeRequest.ToString())
            {
                throw new Exception(actionFailString + licenseData_New.action);
            }

            if (licenseData_New.brandName != SmartDockShared.Models.DeviceModelHelper.BrandName)
            {
                throw new Exception(brandNameString);
            }

            // A key stamped later than the local clock is rejected. Any earlier time passes.
            if (DateTimeOffset.FromUnixTimeSeconds(licenseData_New.time).LocalDateTime > DateTime.Now)
            {
                throw new Exception(timestempFailString);
            }

            // The key must name this computer. An empty ComputerID is refused even when the local
            // one is empty too.
            if (!(licenseData_New.ComputerID == RestfulAPI_SimDatabase.SimulationDatabase.ComputerID && !string.IsNullOrEmpty(licenseData_New.ComputerID)))
            {
                throw new Exception(computerIDFailString);
            }

            if (RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords == null || RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Count == 0)
            {
                throw new Exception(noRequestRecordsString);
            }

            // The key is tied to its request by the GUID id that was written into the request
            // file.
            RestfulAPI_Server.Utils.DockNaviKeyRecordClass? keyRecord = RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.FirstOrDefault(item => item.id == licenseData_New.id);

            if (keyRecord == null)
            {
                throw new Exception(notFoundDatabaseString);
            }

            // A request can be redeemed only once: records already Activated or Transferred are
            // refused.
            if (keyRecord.status == RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString())
            {
                throw new Exception(requestActivatedString);
            }

            if (keyRecord.status == RestfulAPI_Server.Utils.LicensKeyStatus.Transferred.ToString())
            {
                throw new Exception(requestTransferredString);
            }

            // Equal or lower capacity is not an upgrade, but the user may still accept it.
            // Example: with a current capacity of 20, a key for 10 asks first.
            if (RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity >= licenseData_New.deviceCapacity)
            {
                bool continueProcess = await Shell.Current.CurrentPage.DisplayAlert(warningString, licenseKeyNotUpgradeInfo1String + "\r\n\r\n" + orignalCapacityString + RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString() + "\r\n" + licenseKeyCapacityString + licenseData_New.deviceCapacity.ToString() + "\r\n\r\n" + doYouContinueString, oKString, cancelString);
                if (!continueProcess)
                {
                    return;
                }
            }

            // The new capacity must cover the docks already present. For example, a 10-device key
            // with 12 docks is refused.
            if (licenseData_New.deviceCapacity < SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count)
            {
                throw new Exception(devicesExceedsAllowedNumberString + licenseData_New.deviceCapacity.ToString() + ".");
            }

            // The record is updated in memory first. Then the whole record list and the raw key
            // text are written.
            keyRecord.requestCapacity = licenseData_New.deviceCapacity;
            keyRecord.activeTime = DateTimeOffset.Now.ToUnixTimeSeconds();
            keyRecord.status = RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString();

            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath, licenseText);
            // Device_Capacity itself is left unchanged here. The message shows the old and new
            // values, and the process then exits with code 0.
            await Shell.Current.CurrentPage.DisplayAlert("", importSuccessfulString + "\r\n\r\n" + capacityFromString + RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString() + toString + licenseData_New.deviceCapacity.ToString() + ".\r\n\r\n" + appCloseString, oKString);
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, importFailString + e.Message, oKString);
        }
    }
    /// <summary>
    /// Gives up this computer's license. It deletes the key file, marks active records Transferred,
    /// drops capacity to the minimum and writes a transfer request file.
    /// </summary>
    [RelayCommand]
    private async Task TransferRequestAsync()
    {
        bool continueProcess = await Shell.Current.CurrentPage.DisplayAlert("", transferRequestInfoString + SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity.ToString() + ".", oKString, cancelString);
        if (!continueProcess)
        {
            return;
        }

        // Refused when more docks exist than the minimum capacity allows, since capacity is about
        // to drop to that minimum.
        if (SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity < SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count)
        {
            await Shell.Current.CurrentPage.DisplayAlert(warningString, devicesExceedsAllowedNumberString + SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity.ToString() + ".", oKString);
            return;
        }

        _ = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        string? folderResult = await Utils.CrossPlatformFilePicker.PickFolderAsync();
        string folderResultPath =folderResult ?? "";
        if (string.IsNullOrEmpty(folderResultPath))
        {
            return;
        }
        try
        {
            // File.Delete does not throw when the file is absent. Path.Exists then confirms the
            // key is gone before anything else changes.
            System.IO.File.Delete(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath);
            if (System.IO.Path.Exists(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath))
            {
                await Shell.Current.CurrentPage.DisplayAlert(failedString, transferRequestUnsuccessfulString, oKString);
                return;
            }
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, transferRequestUnsuccessful2String + e.Message, oKString);
            return;
        }
        if (RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords != null && RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Count > 0)
        {
            // Every Activated record becomes Transferred, which LicenseKeyImportAsync then refuses
            // to redeem.
            foreach (RestfulAPI_Server.Utils.DockNaviKeyRecordClass license in RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords)
            {
                if (license.status == RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString())
                {
                    license.status = RestfulAPI_Server.Utils.LicensKeyStatus.Transferred.ToString();                    
                }
            }
            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);
        }

        RestfulAPI_Server.Utils.DockNaviKeyClass request = new RestfulAPI_Server.Utils.DockNaviKeyClass();
        request.id = Guid.NewGuid().ToString();
        request.action = RestfulAPI_Server.Utils.LicensKeyAction.TransferRequest.ToString();
        // The request carries the capacity held before the reset below, so these two steps must
        // stay in this order.
        request.deviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity;
        request.brandName = SmartDockShared.Models.DeviceModelHelper.BrandName;
        request.ComputerID = RestfulAPI_SimDatabase.SimulationDatabase.ComputerID;
        request.time = DateTimeOffset.Now.ToUnixTimeSeconds();
        string encString2 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
        // Capacity drops to the minimum before the request file is written, so a failed write
        // still leaves the reduced capacity in memory.
        RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity = SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity;
        File.WriteAllText(Path.Combine(folderResultPath, "TransferRequestLicense.cfg"), encString2);
        await Shell.Current.CurrentPage.DisplayAlert("", successString, oKString);
        // The shown capacity refreshes only after the user closes the success alert.
        DeviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString();
    }

    /// <summary>
    /// Same as UpgradeRequestAsync, but uses the toolkit FolderPicker opened at the Desktop folder.
    /// </summary>
    [RelayCommand]
    private async Task UpgradeRequest2Async()
    {
        try
        {
            FolderPickerResult folderResult = await CommunityToolkit.Maui.Storage.FolderPicker.PickAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), CancellationToken.None);

            if (!folderResult.IsSuccessful)
            {
                return;
            }

            RestfulAPI_Server.Utils.DockNaviKeyClass request = new RestfulAPI_Server.Utils.DockNaviKeyClass();
            request.id = Guid.NewGuid().ToString();
            request.action = RestfulAPI_Server.Utils.LicensKeyAction.UpgradeRequest.ToString();
            request.deviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity;
            request.brandName = SmartDockShared.Models.DeviceModelHelper.BrandName;
            request.ComputerID = RestfulAPI_SimDatabase.SimulationDatabase.ComputerID;
            request.time = DateTimeOffset.Now.ToUnixTimeSeconds();

            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(Path.Combine(folderResult.Folder.Path, "UpgradeRequesLicense.cfg"), encString);

            RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Add(new RestfulAPI_Server.Utils.DockNaviKeyRecordClass(request));

            encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);

            await Shell.Current.CurrentPage.DisplayAlert("", successString, oKString);
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, e.Message, oKString);
            return;
        }
    }
    /// <summary>
    /// Same checks and writes as LicenseKeyImportAsync, with the file chosen through FilePicker
    /// directly.
    /// </summary>
    [RelayCommand]
    private async Task LicenseKeyImport2Async()
    {
        try
        {
            FileResult? fileResult = null;
            PickOptions options = new PickOptions()
            {
                PickerTitle = "Select a .key file",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".key" } },
                { DevicePlatform.MacCatalyst, new[] { "public.text" } },
                { DevicePlatform.iOS, new[] { "public.text" } },
                { DevicePlatform.Android, new[] { "text/plain" } },
                }),
            };
            fileResult = await FilePicker.PickAsync(options);

            if (fileResult != null && fileResult.FullPath != null)
            {
                LicenseKeyFromEntry = File.ReadAllText(fileResult.FullPath);
            }
            else
                return;

            if (string.IsNullOrWhiteSpace(LicenseKeyFromEntry))
            {
                throw new Exception(enterLicensekeyString);
            }
            string licenseText = LicenseKeyFromEntry;

            string decString = RestfulAPI_Server.Utils.RSA_Manager.RSADecryptWithPublicKey(licenseText, RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License);

            RestfulAPI_Server.Utils.DockNaviKeyClass licenseData_New = Newtonsoft.Json.JsonConvert.DeserializeObject<RestfulAPI_Server.Utils.DockNaviKeyClass>(decString);

            if (licenseData_New == null)
            {
                throw new Exception(jsonFailString);
            }

            if (licenseData_New.action != RestfulAPI_Server.Utils.LicensKeyAction.UpgradeRequest.ToString())
            {
                throw new Exception(actionFailString + licenseData_New.action);
            }

            if (licenseData_New.brandName != SmartDockShared.Models.DeviceModelHelper.BrandName)
            {
                throw new Exception(brandNameString);
            }
            if (DateTimeOffset.FromUnixTimeSeconds(licenseData_New.time).LocalDateTime > DateTime.Now)
            {
                throw new Exception(timestempFailString);
            }
            if (!(licenseData_New.ComputerID == RestfulAPI_SimDatabase.SimulationDatabase.ComputerID && !string.IsNullOrEmpty(licenseData_New.ComputerID)))
            {
                throw new Exception(computerIDFailString);
            }

            if (RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords == null || RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Count == 0)
            {
                throw new Exception(noRequestRecordsString);
            }

            RestfulAPI_Server.Utils.DockNaviKeyRecordClass? keyRecord = RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.FirstOrDefault(item => item.id == licenseData_New.id);

            if (keyRecord == null)
            {
                throw new Exception(notFoundDatabaseString);
            }

            if (keyRecord.status == RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString())
            {
                throw new Exception(requestActivatedString);
            }

            if (keyRecord.status == RestfulAPI_Server.Utils.LicensKeyStatus.Transferred.ToString())
            {
                throw new Exception(requestTransferredString);
            }
            if (RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity >= licenseData_New.deviceCapacity)
            {
                bool continueProcess = await Shell.Current.CurrentPage.DisplayAlert(warningString, licenseKeyNotUpgradeInfo1String + "\r\n\r\n" + orignalCapacityString + RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString() + "\r\n" + licenseKeyCapacityString + licenseData_New.deviceCapacity.ToString() + "\r\n\r\n" + doYouContinueString, oKString, cancelString);
                if (!continueProcess)
                {
                    return;
                }
            }

            if (licenseData_New.deviceCapacity < SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count)
            {
                throw new Exception(devicesExceedsAllowedNumberString + licenseData_New.deviceCapacity.ToString() + ".");
            }

            keyRecord.requestCapacity = licenseData_New.deviceCapacity;
            keyRecord.activeTime = DateTimeOffset.Now.ToUnixTimeSeconds();
            keyRecord.status = RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString();

            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath, licenseText);
            await Shell.Current.CurrentPage.DisplayAlert("", importSuccessfulString + "\r\n\r\n" + capacityFromString + RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString() + toString + licenseData_New.deviceCapacity.ToString() + ".\r\n\r\n" + appCloseString, oKString);
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, importFailString + e.Message, oKString);
        }

    }
    /// <summary>
    /// Same flow as TransferRequestAsync, picking the folder with the toolkit FolderPicker.
    /// </summary>
    [RelayCommand]
    private async Task TransferRequest2Async()
    {
        bool continueProcess = await Shell.Current.CurrentPage.DisplayAlert("", transferRequestInfoString + SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity.ToString() + ".", oKString, cancelString);
        if (!continueProcess)
        {
            return;
        }

        if (SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity < SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count)
        {
            await Shell.Current.CurrentPage.DisplayAlert(warningString, devicesExceedsAllowedNumberString + SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity.ToString() + ".", oKString);
            return;
        }

        FolderPickerResult folderResult = await CommunityToolkit.Maui.Storage.FolderPicker.PickAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), CancellationToken.None);

        if (!folderResult.IsSuccessful)
        {
            return;
        }

        try
        {
            System.IO.File.Delete(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath);
            if (System.IO.Path.Exists(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyPath))
            {
                await Shell.Current.CurrentPage.DisplayAlert(failedString, transferRequestUnsuccessfulString, oKString);
                return;
            }
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, transferRequestUnsuccessful2String + e.Message, oKString);
            return;
        }
        if (RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords != null && RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords.Count > 0)
        {
            foreach (RestfulAPI_Server.Utils.DockNaviKeyRecordClass license in RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords)
            {
                if (license.status == RestfulAPI_Server.Utils.LicensKeyStatus.Activated.ToString())
                {
                    license.status = RestfulAPI_Server.Utils.LicensKeyStatus.Transferred.ToString();                    
                }
            }
            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.DockNaviKeyRecords, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
            File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.LicenseKeyRecordPath, encString);
        }

        RestfulAPI_Server.Utils.DockNaviKeyClass request = new RestfulAPI_Server.Utils.DockNaviKeyClass();
        request.id = Guid.NewGuid().ToString();
        request.action = RestfulAPI_Server.Utils.LicensKeyAction.TransferRequest.ToString();
        request.deviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity;
        request.brandName = SmartDockShared.Models.DeviceModelHelper.BrandName;
        request.ComputerID = RestfulAPI_SimDatabase.SimulationDatabase.ComputerID;
        request.time = DateTimeOffset.Now.ToUnixTimeSeconds();
        string encString2 = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));
        RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity = SmartDockShared.Models.DeviceModelHelper.Minimun_Device_Capacity;
        File.WriteAllText(Path.Combine(folderResult.Folder.Path, "TransferRequestLicense.cfg"), encString2);
        await Shell.Current.CurrentPage.DisplayAlert("", successString, oKString);
        DeviceCapacity = RestfulAPI_SimDatabase.SimulationDatabase.Device_Capacity.ToString();
    }
    /// <summary>
    /// Switches between English and French, persists the choice and reloads the wording of this and
    /// the other view models.
    /// </summary>
    [RelayCommand]
    private async Task SelectLanguageAsync()
    {
        List<string> names = new List<string>();
        names.Add(englishString);
        names.Add(franchString);

        string? result = await Shell.Current.CurrentPage.DisplayActionSheet(languageString, cancelString, null, names.ToArray());

        // DisplayActionSheet returns null when the sheet is dismissed and the cancel label when
        // Cancel is tapped. Both leave the language unchanged.
        if (result == null)
            return;

        if (result == cancelString)
        {
            return;
        }
        SelectLanguage = result;

        // These comparisons use the labels loaded for the previous culture. They must run before
        // Language_Initial below replaces englishString and franchString.
        if (SelectLanguage == englishString)
        {
            App.LocManager.CurrentCulture = "en-US";
        }
        else if (SelectLanguage == franchString)
        {
            App.LocManager.CurrentCulture = "fr-FR";
        }

        // The new culture is loaded before Language_Initial, so the strings re-read here and by
        // the other view models come out in the chosen language.
        App.LocManager.LoadCulture(App.LocManager.CurrentCulture);
        SmartDockShared.Utils.LanguageManagerShared.Initialize(App.LocManager.CurrentCulture);

        // The chosen culture is stored encrypted under
        // DB_BaseFolder_Path/UserInterface/Language.ini.
        string LanguageFilePath = Path.Combine(Path.Combine(RestfulAPI_SimDatabase.SimulationDatabase.DB_BaseFolder_Path, "UserInterface"), "Language.ini");
        string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(App.LocManager.CurrentCulture, RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
        // File.WriteAllText does not create folders, so the UserInterface folder is created first.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(LanguageFilePath));
        File.WriteAllText(LanguageFilePath, encString);
        Language_Initial();
        LanguageEvent?.Invoke(this, EventArgs.Empty);
        App.DeviceViewModel1.Language_Initial();
        App.DeviceViewModel1.RefreshLanguageOfXAMLCS();
        App.DeviceViewModel1.RefreshFilterForLanguageEvent();
        App.FWUpgradeViewModel1.Language_Initial();
        App.FWUpgradeViewModel1.RefreshLanguageOfXAMLCS();
    }

    /// <summary>
    /// Saves the PIN settings. It either disables the PIN after confirming the current one, or sets
    /// a new PIN and, when PindToConnectCheck is on, pushes it to the docks.
    /// </summary>
    [RelayCommand]
    private async Task SavePinConfigerAsync()
    {
        // Swaps the save button for its busy twin. The finally block restores both on every exit,
        // including the early returns.
        IsSavePINBtn1Visible = false;
        IsSavePINBtn2Visible = true;

        try
        {
            if (!PinCheckIsEnabled)
            {
                // Turning the PIN off asks for the current PIN only when one is actually enabled.
                if (Utils.PinCheck.PinCheck1.Enable)
                {
                    Pages.Gen2.PinEntryPage pinPage = new Pages.Gen2.PinEntryPage("", enterYourPINString, oKString, cancelString);
                    // Anything other than the stored PIN, including a result that is not a string,
                    // aborts.
                    string? requestPin_OK = await Shell.Current.CurrentPage.ShowPopupAsync(pinPage) as string;
                    if (requestPin_OK != Utils.PinCheck.PinCheck1.PinCode)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert("", oldPINIsIncorrectString, oKString);
                        return;
                    }
                }
                // A fresh PinCheck replaces the old one, and its values are mirrored into
                // SimulationDatabase before the file is written.
                Utils.PinCheck.PinCheck1 = new Utils.PinCheck();
                Utils.PinCheck.PinCheck1.Enable = false;
                Utils.PinCheck.PinCheck1.PinCode = "";
                RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode = Utils.PinCheck.PinCheck1.PinCode;
                RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_Enable = Utils.PinCheck.PinCheck1.Enable;
                int flag = 0;
                Exception? e=null;
                try
                {
                    string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(Utils.PinCheck.PinCheck1), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                    File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.PinCheckPath, encString);
                }
                catch (Exception e1)
                {
                    e= e1;
                    flag = 1;
                }
                // A failed write shows its message and skips the success alert. The in-memory
                // change made above stays.
                if (flag == 1)
                {
                    if (e is not null)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert("", e.Message, oKString);
                        return;
                    }
                }
                await Shell.Current.CurrentPage.DisplayAlert("", successfulString, oKString);
            }
            else
            {
                // Validation order: both new entries filled, old PIN matches, new entries match,
                // new PIN differs from old, length 6 to 12 inclusive.
                if (string.IsNullOrWhiteSpace(EntrNewPIN) || string.IsNullOrWhiteSpace(EntryNewPINAgain))
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", pinCannotBeEmptyString, oKString);
                    return;
                }
                if (Utils.PinCheck.PinCheck1.PinCode != EntryOldPIN)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", oldPINIsIncorrectString, oKString);
                    return;
                }
                if (EntrNewPIN != EntryNewPINAgain)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", newPINNotMatchString, oKString);
                    return;
                }
                // By this point both new entries are equal, so this compares the old PIN with the
                // new one.
                if (EntryOldPIN == EntryNewPINAgain)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", newPINFailString, oKString);
                    return;
                }
                // Length counts every character. "12345" (5 characters) is refused; 6 to 12
                // characters pass.
                if (EntrNewPIN.Length < 6 || EntrNewPIN.Length > 12)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("", newPINLondFailString, oKString);
                    return;
                }
                int flag = 0;
                Exception? e = null;
                try
                {
                    Utils.PinCheck.PinCheck1 = new Utils.PinCheck();
                    Utils.PinCheck.PinCheck1.Enable = true;
                    Utils.PinCheck.PinCheck1.PinCode = EntrNewPIN;
                    RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_PingCode = Utils.PinCheck.PinCheck1.PinCode;
                    RestfulAPI_SimDatabase.SimulationDatabase.PingCheck_Enable = Utils.PinCheck.PinCheck1.Enable;
                    string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(Utils.PinCheck.PinCheck1), RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey));
                    File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.PinCheckPath, encString);
                }
                catch (Exception e1)
                {
                    e = e1;
                    flag = 1;
                }
                if (flag == 1)
                {
                    if (e is not null)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert("", e.Message, oKString);
                        return;
                    }
                }

                // After a successful save a PIN exists, so the old-PIN entry is enabled for the
                // next change.
                EntryOldPIN = "";
                EntrNewPIN = "";
                EntryNewPINAgain = "";
                OldPasswordEntryEnable = true;
                OldPasswordEntryPlaceholder = enterOldPasswordString;

                if (Utils.PinCheck.PindToConnectCheck)
                {
                    // The loop runs on the main thread, like the other reads of Docks in this
                    // class.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        int _index = 0;
                        // Count is re-read on each pass. _index advances on every path, including
                        // the skip for an unparsable IP.
                        while (_index < SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count)
                        {
                            SmartDockShared.Models.Dock _dock = SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[_index];
                            // Only docks whose MQTTStatus is known and false receive the PIN over
                            // SNMP. All others are skipped.
                            if (_dock.MQTTStatus.HasValue)
                            {
                                if (_dock.MQTTStatus.Value == false)
                                {
                                    bool setValueSuccess = false;
                                    System.Net.IPAddress iPAddress;
                                    try
                                    {
                                        iPAddress = System.Net.IPAddress.Parse(_dock.IPAddress);
                                    }
                                    catch (Exception)
                                    {
                                        _index++;
                                        continue;
                                    }
                                    string pingCodeEncrypt = RestfulAPI_Server.Utils.AESCBCDecryptor.Encrypt2(Utils.PinCheck.PinCheck1.PinCode);
                                    try
                                    {
                                        // The first try uses a 100 ms timeout. A failure or
                                        // exception gets one retry after 20 ms, with a 3000 ms
                                        // timeout.
                                        setValueSuccess = await SmartDockShared.Snmp.SnmpManager.SetDeviceDataAsync(iPAddress, SmartDockShared.Snmp.DeviceOID.PinCode, new Lextm.SharpSnmpLib.OctetString(Encoding.UTF8.GetBytes(pingCodeEncrypt)), 100);
                                    }
                                    catch (Exception)
                                    {
                                        setValueSuccess = false;
                                    }
                                    if (setValueSuccess == false)
                                    {
                                        try
                                        {
                                            await Task.Delay(20);
                                            setValueSuccess = await SmartDockShared.Snmp.SnmpManager.SetDeviceDataAsync(iPAddress, SmartDockShared.Snmp.DeviceOID.PinCode, new Lextm.SharpSnmpLib.OctetString(Encoding.UTF8.GetBytes(pingCodeEncrypt)), 3000);
                                        }
                                        catch (Exception)
                                        {
                                            setValueSuccess = false;
                                        }
                                    }
                                    // A write counts only if reading the OID back after 50 ms
                                    // returns the same encrypted text. Only then is the dock's
                                    // cert id updated.
                                    if (setValueSuccess == true)
                                    {
                                        await Task.Delay(50);
                                        string getValueEncrypt = await SmartDockShared.Snmp.SnmpManager.GetDeviceStringDataV3Async(iPAddress, SmartDockShared.Snmp.DeviceOID.PinCode, 200);
                                        if (!string.IsNullOrWhiteSpace(getValueEncrypt))
                                        {
                                            if (getValueEncrypt == pingCodeEncrypt)
                                            {
                                                await _dock.UpdateData_CertIdAsync(Utils.PinCheck.PinCheck1.PinCode);
                                            }
                                        }
                                    }
                                }
                            }
                            _index++;
                        }
                        // Async void and not awaited, so the success alert below can appear before
                        // it finishes.
                        RefreshDockCerIDInDatabase();
                    });


                }
                await Shell.Current.CurrentPage.DisplayAlert("", successfulString, oKString);
            }
        }
        catch
        {

        }
        finally
        {
            IsSavePINBtn1Visible = true;
            IsSavePINBtn2Visible = false;
        }

    }
    /// <summary>
    /// Exports the dock stores and the dock list into an encrypted .docks file, at a folder and
    /// name the user picks.
    /// </summary>
    [RelayCommand]
    private async Task BackupDeviceAsync()
    {
        // Shared with ImportDeviceAsync, so only one backup or import runs at a time. The finally
        // block clears it.
        if (BackupDeviceRunning)
        {
            return;
        }

        BackupDeviceRunning = true;

        try
        {
            string outputPath = "";
            // The picker and the prompt run on the main thread. An early return inside leaves
            // outputPath empty, which ends the command below.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                FolderPickerResult folderResult = await CommunityToolkit.Maui.Storage.FolderPicker.PickAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), CancellationToken.None);

                if (!folderResult.IsSuccessful)
                {
                    return;
                }

                string? fileName = await Shell.Current.CurrentPage.DisplayPromptAsync(fileNameString, null, saveString, cancelString, null, -1, null, "");
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }

                // ".docks" is appended, e.g. "site1" becomes "site1.docks".
                outputPath = Path.Combine(folderResult.Folder.Path, fileName + ".docks");
            });

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            Utils.ExportDocksData exportDocksData = new Utils.ExportDocksData();
            exportDocksData.Docks_RestfulAPI = RestfulAPI_Server.Web.Services.DocksService.Docks1;
            exportDocksData.Sitemqttcerts = ZallaTia.Services.SitemqttcertsService.Sitemqttcertses;
            exportDocksData.Mqttinfo = RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1;
            exportDocksData.Dockconfs = ZallaTia.Services.DockconfsService.Dockconfses;
            exportDocksData.Docks_Realm = new List<SmartDockShared.Models.Dock>();
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The live dock list is read on the main thread.
                exportDocksData.Docks_Realm = SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks;
            });
            // ReferenceLoopHandling.Ignore drops references that point back up the object graph
            // instead of failing on cycles.
            Newtonsoft.Json.JsonSerializerSettings jsonSettings = new Newtonsoft.Json.JsonSerializerSettings()
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
            };
            // Same encryption and key as the license records. ImportDeviceAsync reverses it with
            // the same key.
            string encString = Convert.ToBase64String(RestfulAPI_Server.Utils.AES_ECB_Manager.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(exportDocksData, jsonSettings), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License));

            File.WriteAllText(outputPath, encString);
            await Shell.Current.CurrentPage.DisplayAlert("", successString, oKString);
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(failedString, e.Message, oKString);
        }
        finally
        {
            BackupDeviceRunning = false;
        }
    }

    /// <summary>
    /// Replaces the current dock stores and dock list with those from a .docks backup.
    /// </summary>
    [RelayCommand]
    private async Task ImportDeviceAsync()
    {
        if (BackupDeviceRunning)
        {
            return;
        }

        BackupDeviceRunning = true;

        try
        {
            FileResult? fileResult = null;
            PickOptions options = new PickOptions()
            {
                PickerTitle = "Select File",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".docks" } }
                })
            };
            // Only a WinUI file type is declared.
            fileResult = await FilePicker.PickAsync(options);

            if (fileResult == null || string.IsNullOrEmpty(fileResult?.FullPath))
            {
                return;
            }

            // Decrypting and deserializing happen before anything is cleared, so an unreadable
            // file throws and leaves the current data untouched.
            string decString = RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(fileResult.FullPath)), RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License);
            // BackupContractResolver lets properties with non-public setters be filled from the
            // file.
            Utils.ExportDocksData exportDocksData = Newtonsoft.Json.JsonConvert.DeserializeObject<Utils.ExportDocksData>(decString, new Newtonsoft.Json.JsonSerializerSettings() { ContractResolver = new BackupContractResolver() });

            // Existing lists are emptied in place, or created when null, before the imported
            // objects replace the store references below.
            if (RestfulAPI_Server.Web.Services.DocksService.Docks1.content == null)
            {
                RestfulAPI_Server.Web.Services.DocksService.Docks1.content = new List<ZallaTia.Models.Dock_Restful_API>();
            }
            else
            {
                RestfulAPI_Server.Web.Services.DocksService.Docks1.content.Clear();
            }
            if (ZallaTia.Services.SitemqttcertsService.Sitemqttcertses == null)
            {
                ZallaTia.Services.SitemqttcertsService.Sitemqttcertses = new ZallaTia.Models.Sitemqttcerts();
            }
            else
            {
                if (ZallaTia.Services.SitemqttcertsService.Sitemqttcertses.content == null)
                {
                    ZallaTia.Services.SitemqttcertsService.Sitemqttcertses.content = new List<ZallaTia.Models.MQTT_Certs>();
                }
                else
                {
                    ZallaTia.Services.SitemqttcertsService.Sitemqttcertses.content.Clear();
                }
            }

            if (RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content == null)
            {
                RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content = new List<ZallaTia.Models.Mqtt_Information>();
            }
            else
            {
                RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content.Clear();
            }

            if (ZallaTia.Services.DockconfsService.Dockconfses == null)
            {
                ZallaTia.Services.DockconfsService.Dockconfses = new ZallaTia.Models.Dockconfs();
            }
            else
            {
                if (ZallaTia.Services.DockconfsService.Dockconfses.content == null)
                {
                    ZallaTia.Services.DockconfsService.Dockconfses.content = new List<ZallaTia.Models.Dockconf>();
                }
                else
                {
                    ZallaTia.Services.DockconfsService.Dockconfses.content.Clear();
                }
            }

            // DeleteAllAsync is reached through the first dock, so it is called only when at least
            // one dock exists.
            if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks != null && SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count > 0)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[0].DeleteAllAsync();
                });
            }

            RestfulAPI_Server.Web.Services.DocksService.Docks1 = exportDocksData.Docks_RestfulAPI;
            ZallaTia.Services.SitemqttcertsService.Sitemqttcertses = exportDocksData.Sitemqttcerts;
            RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1 = exportDocksData.Mqttinfo;
            ZallaTia.Services.DockconfsService.Dockconfses = exportDocksData.Dockconfs;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (exportDocksData.Docks_Realm != null)
                {
                    await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.AddDocksFromBackupData(exportDocksData.Docks_Realm);
                }
            });
            RestfulAPI_SimDatabase.SimulationDatabase.Save_RestfulAPI_Endpoint();
        }
        catch (Exception e)
        {
             await Shell.Current.CurrentPage.DisplayAlert(failedString, e.Message, oKString);
        }
        finally
        {
            BackupDeviceRunning = false;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Shared busy flag for backup and import.
    /// </summary>
    private bool BackupDeviceRunning = false;

    /// <summary>
    /// Restores the members a backup holds whose setters are not public (a dock's Id, Name, UUID, SerialNo...).
    /// </summary>
    private class BackupContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            Newtonsoft.Json.Serialization.JsonProperty property = base.CreateProperty(member, memberSerialization);
            // SetMethod is non-null for private and protected setters as well. Get-only properties
            // stay read-only, and Writable is only ever raised, never cleared.
            property.Writable |= member is System.Reflection.PropertyInfo { SetMethod: not null };
            return property;
        }
    }
    /// <summary>
    /// Async void. Docks[0] is the entry point for updating the cert ids of the whole list, so
    /// nothing happens when there are no docks.
    /// </summary>
    private async void RefreshDockCerIDInDatabase()
    {
        if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite != null)
        {
            if (SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks != null && SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks.Count > 0)
            {
                await SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks[0].UpdateData2_CertIdAsync(SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Docks);
            }
        }
    }

    [RelayCommand]
    private async Task AddRuleAsync()
    {
        await Shell.Current.CurrentPage.ShowPopupAsync(new Pages.SettingPage.AddToUSBManaPopupPage("Add to blocklist"));
    }

    [RelayCommand]
    private async Task DeleteRuleAsync()
    {

    }

    [RelayCommand]
    private async Task AddToDeviceAsync()
    {

    }

    [RelayCommand]
    private async Task BlockListAsync()
    {

    }
}
