using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.Models;
using SmartDockShared;

namespace SmartDockDeploymentApp.Pages.OSD;

/// <summary>
/// Edits one OSD task: Send closes with the task (OSDViewModel then saves and sends it), Cancel
/// with null. forceResend is set when an existing task is opened to be viewed and sent again:
/// the task is read-only and Send becomes Resend.
/// </summary>
public partial class OSDTaskPopupPage : Popup
{
    private readonly OSDTaskModel task;
    private readonly bool forceResend;

    public OSDTaskPopupPage(OSDTaskModel task, bool forceResend)
    {
        InitializeComponent();
        this.task = task;
        this.forceResend = forceResend;
        task.IsReadOnly = forceResend;
        if (forceResend)
        {
            btn_OK.Text = "Resend";
        }
        else
        {
            // The SDK's docks are the targets to pick from; those already named by the task are ticked.
            foreach (var dock in SmartDockSDK.Instance.DockNaviSite.Docks)
            {
                if (task.OSD_Docks.Any(d => d.UUID == dock.UUID))
                    continue;
                bool target = task.TargetDeviceUUIDs.Contains(dock.UUID);
                task.OSD_Docks.Add(new OSD_Dock
                {
                    Name = dock.Name ?? "",
                    Model = dock.Model.ToString(),
                    SerialNumber = dock.SerialNo ?? "",
                    IPAddress = dock.IPAddress ?? "",
                    UUID = dock.UUID,
                    Group = dock.Group?.Name ?? "",
                    Selected = target,
                    Status = target ? Dock_OSD_Status.Selected : Dock_OSD_Status.NotSelected
                });
            }
        }
        BindingContext = task;
    }

    private void OnOKClicked(object sender, EventArgs e)
    {
        // New task: the ticked docks are the targets. Resend: the docks that have not answered.
        task.TargetDeviceUUIDs.Clear();
        foreach (var dock in task.OSD_Docks)
        {
            bool target = forceResend
                ? dock.Status != Dock_OSD_Status.NotSelected && dock.Status != Dock_OSD_Status.Responded
                : dock.Selected;
            if (target)
            {
                dock.Status = Dock_OSD_Status.Selected;
                task.TargetDeviceUUIDs.Add(dock.UUID);
            }
            else if (!forceResend)
            {
                dock.Status = Dock_OSD_Status.NotSelected;
            }
        }
        if (forceResend && task.TargetDeviceUUIDs.Count > 0)
        {
            task.TaskStatus = TaskStatusEnum.Progress;
        }
        task.NotifyStatusCounts();
        Close(task);
    }

    private void OnCancelClicked(object sender, EventArgs e) => Close(null);

    private void OnAddLabelClicked(object sender, EventArgs e)
    {
        int n = task.OSD_Labels.Count;
        if (n >= OSDTaskModel.MaxLabels)
            return;
        task.OSD_Labels.Add(new OSD_Label { Index = n, IsVisible = true, SlotName = $"Slot {n + 1}", Text = $"Option {n + 1}", LocationX = 60, LocationY = 260 + n * 70 });
        task.NotifyStatusCounts();
    }

    /// <summary>
    /// An image from the app's OSD image library, which the REST server serves to the docks.
    /// </summary>
    private async void OnChooseImageClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OSD_Image image })
            return;
        if (await Shell.Current.CurrentPage.ShowPopupAsync(new OSDImageGalleryPopup(image.AppImageName)) is string name)
        {
            image.AppImageName = name;
            image.DockImageName = "";
            image.URL = "https://" + SmartDockSDK.Server_IP + ":8000/OSDImages/" + Uri.EscapeDataString(name);
            image.ImageSourceMode = OSDImageSourceMode.AppLoaded;
            image.IsVisible = true;
        }
    }

    private void OnDockImageNameChanged(object sender, TextChangedEventArgs e)
    {
        if (!task.IsReadOnly && sender is BindableObject { BindingContext: OSD_Image image } && !string.IsNullOrEmpty(e.NewTextValue))
            image.ImageSourceMode = OSDImageSourceMode.DockBuiltIn;
    }

    /// <summary>
    /// The speed sets the timeout in seconds, as a task posted to /OSDTask does; the seconds can
    /// then be changed by hand.
    /// </summary>
    private void OnTimeoutSpeedChanged(object sender, EventArgs e)
    {
        if (task.IsReadOnly)
            return;
        task.TaskTimeout = pck_TimeoutSpeed.SelectedItem switch
        {
            "Fast" => 600,
            "Medium" => 3600,
            "Slow" => 28800,
            _ => task.TaskTimeout
        };
    }
}
