using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.Views.AddDevice;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.ViewModels;
using SmartDockDeploymentApp.Utils;
using CommunityToolkit.Maui.Views;
namespace SmartDockDeploymentApp.Pages;

public partial class AutoScanningPage : ContentPage
{
    private ErrorLogProgressPopPage errorLogProgressPopPage;

    public AutoScanningPage()
    {
        // InitializeComponent must run first: it creates the AutoScanningViewModel declared as
        // BindingContext in XAML, and the named controls used below.
        InitializeComponent();
        this.btn_NextStage.Clicked += NextStage_Clicked;
        this.btn_NextStage.Pressed += NextStage_Pressed;
        this.btn_NextStage.Released += NextStage_Released;
        this.btn_BackButton.Clicked += BackButton_Clicked;
        (BindingContext as AutoScanningViewModel)?.SetAutoScanningPage(this);
        Image_Initial();
        Language_Initial();

        // If BindingContext is not an AutoScanningViewModel, the exception is swallowed and the
        // error-log popup events stay unwired.
        try
        {
            //註冊ErrorLog視窗事件
            (BindingContext as AutoScanningViewModel)!.ErrorlogPopPageEvent += DeviceViewModel_ErrorLogProgressPopPageEvent;
            (BindingContext as AutoScanningViewModel)!.ErrorlogClosePageEvent += DeviceViewModel_ErrorLogProgressClosePageEvent;
        }
        catch (Exception)
        {
        }

        //導頁到首頁
        //進行裝置掃描功能停留在AutoScanning
        MessagingCenter.Subscribe<AutoScanningViewModel>(this, "NavigateToHome", async (sender) =>
        {
            await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
        });
        //導頁到智慧綁定功能
        //進行裝置新增功能停留在AutoScanning
        MessagingCenter.Subscribe<AutoScanningViewModel>(this, "NavigateToBind", async (sender) =>
        {
            await NavigateWithRecovery.NavigateWithRecoveryAsync("//IPRangePage", "IPRangePage");

        });
    }
    private async void Image_Initial()
    {
    }
    
    private void Language_Initial()
    {
        // Localized texts replace the XAML defaults and reuse the IPRangePage keys.
        lab_IPofDevice.Text = App.LocManager["IPRangePage_IPofDevice"];
        lab_AutoScanScanning.Text = App.LocManager["IPRangePage_Scanning"];
        lab_DiscoverList.Text = App.LocManager["IPRangePage_DiscoveredList"];
        btn_BackButton.Text = App.LocManager["IPRangePage_Back"];
    }

    public List<bool> Get_DeviceSelected_Ckb()
    {
        return Adding_View.DeviceSelected_Ckb;
    }

    public List<string> Get_DeviceUUID()
    {
        return Adding_View.Device_UUID;
    }

    //控制按鈕樣式
    private void NextStage_Released(object sender, EventArgs e)
    {
        ((Button)sender).BackgroundColor = Color.FromArgb(Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }

    private void NextStage_Pressed(object sender, EventArgs e)
    {
        ((Button)sender).BackgroundColor = Color.FromArgb("#005f73");
    }

    //上一頁按鈕事件
    private async void BackButton_Clicked(object sender, EventArgs e)
    {
        await NavigateWithRecovery.NavigateWithRecoveryAsync("//IPRangePage", "IPRangePage");
    }

    //UI更新相關函數
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Read on every arrival so the label shows the interface chosen before navigating here.
        NetInterfaceandIP.Text = RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.NetInterfaceAndIP;
        (BindingContext as AutoScanningViewModel)?.OnNavigatedTo();
    }
    
    //進行掃描
    private void NextStage_Clicked(object sender, EventArgs e)
    {
    }
    private async Task DeviceViewModel_ErrorLogProgressPopPageEvent(object sender, EventArgs e)
    {
        // A new popup is built on each request; the field keeps the latest one so the close event
        // can reach it.
        errorLogProgressPopPage = new ErrorLogProgressPopPage();
        // Shares the page's view model so the popup binds to the same error-log state.
        errorLogProgressPopPage.BindingContext = BindingContext;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // ShowPopupAsync completes only when the popup is dismissed, so this handler's task
            // stays pending until then.
            await this.ShowPopupAsync(errorLogProgressPopPage);
        });
    }
    private async void DeviceViewModel_ErrorLogProgressClosePageEvent(object sender, EventArgs e)
    {
        // Nothing has been shown yet, so there is nothing to close.
        if (errorLogProgressPopPage == null)
        {
            return;
        }
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // Re-checked because the field is read again later, on the main thread.
                if (errorLogProgressPopPage != null)
                {
                    errorLogProgressPopPage.Close();
                }
            }
            catch (Exception)
            {
            }
        });
    }
}
