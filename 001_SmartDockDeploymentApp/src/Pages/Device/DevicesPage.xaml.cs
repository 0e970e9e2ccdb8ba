using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Pages.Device;

/// <summary>
/// The device list (route "Home"); MauiProgram registers it, so Shell injects its view model.
/// The view model's navigation and popup messages are taken here, whichever page sent them.
/// </summary>
public partial class DevicesPage : ContentPage
{
    /// <summary>
    /// These fields keep the latest popup so that the close handlers can reach it. They are null
    /// until the first open, hence the ?.Close() calls.
    /// </summary>
    private RebindNoticePopPage rebindNoticePopPage;
    private ErrorLogProgressPopPage errorLogProgressPopPage;

    public DevicesPage(DevicesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // Loaded fires each time the page is loaded, so viewModel.Loaded can run more than once
        // per instance.
        Loaded += (sender, e) => viewModel.Loaded();

        viewModel.RebindNoticePopPageEvent += DeviceViewModel_RebindNoticePopPageEvent;
        viewModel.RebindNoticeClosePageEvent += DeviceViewModel_RebindNoticeClosePageEvent;
        viewModel.ErrorlogPopPageEvent += DeviceViewModel_ErrorLogProgressPopPageEvent;
        viewModel.ErrorlogClosePageEvent += DeviceViewModel_ErrorLogProgressClosePageEvent;
        // The top strip goes away a while after it reached its end (unless a new run started it
        // again); the network status line shows only while it is hidden.
        viewModel.TopProgressFadeOutEvent += (sender, e) => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (viewModel.TopProgressValue >= 1)
            {
                viewModel.TopProgressVisible = false;
            }
        });

        // Each subscription is keyed to this page instance and pairs a message name with a Shell
        // route and a page name.
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToBind", "//IPRangePage", "IPRangePage");
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToFWUpgradePage", "//FWUpgradePage", "FWUpgradePage");
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToDashboard", "//DashboardPage", "DashboardPage");
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToSettingPage", "//SettingPage", "SettingPage");
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToHome", "//Home", "Home");
        NavigateWithRecovery.Subscribe<DevicesViewModel>(this, "NavigateToOSDPage", "//OSDPage", "OSDPage");
        MessagingCenter.Subscribe<DevicesViewModel>(this, "Run_RestAPI_and_MQTT", async (sender) =>
        {
            await sender.Run_RestAPI_and_MQTT();
        });
        MessagingCenter.Subscribe<DevicesViewModel>(this, "ShowBatchControlPage", async (sender) =>
        {
            // The popup's result reaches the view model only after the popup closes, because
            // ShowPopupAsync completes then.
            sender.BatchControlClosed(await MainThread.InvokeOnMainThreadAsync(() => this.ShowPopupAsync(new BatchControlPage())));
        });
        MessagingCenter.Subscribe<DevicesViewModel>(this, "ShowDeviceDetailPage", async (sender) =>
        {
            // SelectedDevice is read when the message arrives, so the popup shows whichever dock
            // was selected at that moment.
            sender.DeviceDetailClosed(await MainThread.InvokeOnMainThreadAsync(() => this.ShowPopupAsync(new DeviceDetailPopPage(sender.SelectedDevice))));
        });
    }

    /// <summary>
    /// A row's box selects its dock for delete, batch control and the error logs.
    /// </summary>
    private async void OnDeviceCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // The comparison skips the update when the change came from the binding itself and the
        // dock already holds the new value, so a value is not written back onto the dock that sent
        // it.
        if (sender is CheckBox { BindingContext: Dock dock } && dock.BeSelectedToDelete != e.Value)
        {
            await dock.UpdateData_BeSelectedToDeleteAsync(e.Value);
        }
    }

    private async Task DeviceViewModel_RebindNoticePopPageEvent(object sender, EventArgs e)
    {
        rebindNoticePopPage = new RebindNoticePopPage();
        // Popups must be shown from the UI thread. The await lasts until this popup is closed.
        await MainThread.InvokeOnMainThreadAsync(() => this.ShowPopupAsync(rebindNoticePopPage));
    }

    private async void DeviceViewModel_RebindNoticeClosePageEvent(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(() => rebindNoticePopPage?.Close());
    }

    private async Task DeviceViewModel_ErrorLogProgressPopPageEvent(object sender, EventArgs e)
    {
        errorLogProgressPopPage = new ErrorLogProgressPopPage();
        await MainThread.InvokeOnMainThreadAsync(() => this.ShowPopupAsync(errorLogProgressPopPage));
    }

    private async void DeviceViewModel_ErrorLogProgressClosePageEvent(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(() => errorLogProgressPopPage?.Close());
    }
}
