using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Dispatching;

namespace SmartDockDeploymentApp.Pages.Device;

public partial class NetworkRecoveryPopPage : CommunityToolkit.Maui.Views.Popup
{
    private readonly DateTime startTime = DateTime.Now;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? elapsedTimer;
    private bool procedureEnded;
    /// <summary>
    /// Set while a manual apply is awaited. It keeps SetProcedureEnded from swapping the view away
    /// and blocks a second OK click.
    /// </summary>
    private bool applying;
    private readonly DockApp.ViewModels.Device.ServerIPCangePopViewModel manualViewModel = new DockApp.ViewModels.Device.ServerIPCangePopViewModel();

    public bool IsManualVisible => view_Manual.IsVisible;
    public event EventHandler? ManualPageOpened;
    public Func<bool>? CanApplyManual;

    public NetworkRecoveryPopPage()
    {
        InitializeComponent();
        // The XAML bindings (lists, titles, selection, SwitchIPto) all resolve against this view
        // model.
        BindingContext = manualViewModel;
        Language_Initial();
        Image_Initial();
        btn_Manual.Clicked += Btn_Manual_Clicked;
        btn_Back.Clicked += Btn_Back_Clicked;
        btn_OK.Clicked += Btn_OK_Clicked;
        this.Closed += NetworkRecoveryPopPage_Closed;

        elapsedTimer = Dispatcher.CreateTimer();
        elapsedTimer.Interval = TimeSpan.FromSeconds(1);
        elapsedTimer.IsRepeating = true;
        elapsedTimer.Tick += ElapsedTimer_Tick;
        elapsedTimer.Start();
    }

    private void Language_Initial()
    {
        lab_Title.Text = App.LocManager["NetworkRecoveryPage_Title"];
        lab_Notice.Text = App.LocManager["NetworkRecoveryPage_Notice"];
        lab_Status.Text = App.LocManager["NetworkRecoveryPage_StageWaiting"];
        lab_ManualTitle.Text = App.LocManager["StartPage_Title"];
        btn_Manual.Text = App.LocManager["NetworkRecoveryPage_Cancel"];
        btn_Back.Text = App.LocManager["IPRangePage_Back"];
        btn_OK.Text = App.LocManager["WelcomPage_OK"];
        lab_Elapsed.Text = "0s";
    }

    private void Image_Initial()
    {
        this.Color = Colors.Transparent;
        ind_Busy.Color = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_OK.BackgroundColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Manual.BorderColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Manual.TextColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Back.BorderColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Back.TextColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }

    // ============================================================
    // Public Methods 
    // ============================================================
    public void SetStage(string stage)
    {
        string key = stage switch
        {
            "Wait" => "NetworkRecoveryPage_StageWaiting",
            "Candidate" => "NetworkRecoveryPage_StageDetecting",
            "Check" => "NetworkRecoveryPage_StageChecking",
            "Search" => "NetworkRecoveryPage_StageSearching",
            "Hit" => "NetworkRecoveryPage_StageSearching",
            "Found" => "NetworkRecoveryPage_StageFound",
            "Reject" => "NetworkRecoveryPage_StageNext",
            _ => ""
        };
        // Unknown stage names leave the status text unchanged.
        if (key.Length == 0) return;
        // Callers may report stages from any thread, so the label update is marshalled to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { lab_Status.Text = App.LocManager[key]; }
            catch (Exception) { }
        });
    }

    public void SetProcedureEnded()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Set before ShowManual so that Back, now labelled as cancel, closes the popup
                // instead of returning to a waiting view that no longer applies.
                procedureEnded = true;
                btn_Back.Text = App.LocManager["StartPage_Cancel"];
                // During an apply the switching view stays up; the popup closes with the apply
                // result instead.
                if (!applying)
                    ShowManual();
            }
            catch (Exception) { }
        });
    }

    // ============================================================
    // View Switching
    // ============================================================
    private void ShowWaiting()
    {
        view_Waiting.IsVisible = true;
        view_Manual.IsVisible = false;
        lab_Switching.IsVisible = false;
        btn_Manual.IsVisible = true;
        btn_Back.IsVisible = false;
        btn_OK.IsVisible = false;
        // Each view sets its own popup size. The manual view is larger to fit both address lists.
        this.Size = new Size(640, 280);
    }

    private void ShowManual()
    {
        view_Waiting.IsVisible = false;
        view_Manual.IsVisible = true;
        lab_Switching.IsVisible = false;
        btn_Manual.IsVisible = false;
        btn_Back.IsVisible = true;
        btn_OK.IsVisible = true;
        this.Size = new Size(700, 480);
    }

    private void ShowSwitching()
    {
        view_Waiting.IsVisible = false;
        view_Manual.IsVisible = false;
        lab_Switching.IsVisible = true;
        btn_Manual.IsVisible = false;
        btn_Back.IsVisible = false;
        btn_OK.IsVisible = false;
        this.Size = new Size(650, 250);
    }

    // ============================================================
    // Events
    // ============================================================
    private void Btn_Manual_Clicked(object sender, EventArgs e)
    {
        ShowManual();
        ManualPageOpened?.Invoke(this, EventArgs.Empty);
    }

    private void Btn_Back_Clicked(object sender, EventArgs e)
    {
        if (procedureEnded) { Close(); return; }
        ShowWaiting();
    }

    private async void Btn_OK_Clicked(object sender, EventArgs e)
    {
        if (applying)
            return;

        if (manualViewModel.selectInterfaceIP?.IPAddress == null)
            return;

        // Optional veto from the owner. When it is null, applying is allowed.
        if (CanApplyManual != null && !CanApplyManual())
            return;

        // The popup is closed on both the success and failure paths, so these flags are never
        // reset.
        applying = true;
        btn_OK.IsEnabled = false;
        btn_Back.IsEnabled = false;
        try
        {
            ShowSwitching();
            var result = await manualViewModel.GotoMain();
            Close(result);
        }
        catch (Exception ex)
        {
            // Failures close with a (false, message) tuple. On success the GotoMain result is
            // passed through unchanged.
            Close((false, ex.Message));
        }
    }

    private void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.BindingContext is SmartDockDeploymentApp.Utils.Custom_IP2 item)
        {
            if (manualViewModel.InterfaceSelectCommand.CanExecute(item))
                manualViewModel.InterfaceSelectCommand.Execute(item);
        }
    }

    private DateTime lastTapped = DateTime.Now;
    private void OnLabelTapped(object sender, EventArgs e)
    {
        // Taps within 200 ms of the previous one are ignored.
        if ((DateTime.Now - lastTapped).TotalMilliseconds < 200)
            return;
        lastTapped = DateTime.Now;
        SmartDockDeploymentApp.Utils.Custom_IP2? ip_temp = null;

        // Matches by displayed IP text. If several rows match, the last one wins. With no match,
        // the selection is left as it is.
        foreach (var item in manualViewModel.InterfaceIPs)
        {
            if ((sender as Label)?.Text == item.IP)
            {
                ip_temp = item;
            }
        }

        if (ip_temp != null)
            ip_temp.Selected = true;
    }

    private void ElapsedTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // Truncated to whole seconds from construction, so 2.9 s shows "2s".
            int seconds = (int)(DateTime.Now - startTime).TotalSeconds;
            lab_Elapsed.Text = $"{seconds}s";
        }
        catch (Exception) { }
    }

    private void NetworkRecoveryPopPage_Closed(object? sender, CommunityToolkit.Maui.Core.PopupClosedEventArgs e)
    {
        // Stops the repeating tick so it no longer writes to the label after the popup closes.
        try { elapsedTimer?.Stop(); }
        catch (Exception) { }
    }
}
