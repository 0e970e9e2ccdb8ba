using CommunityToolkit.Mvvm.ComponentModel;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels;

namespace DockApp.ViewModels.Device;

/// <summary>
/// The manual interface list of ServerIPCangePopPage and NetworkRecoveryPopPage: the start page's interface
/// list (InterfaceIPs, InterfaceSelectCommand, selectInterfaceIP, ...), plus moving the app's services to
/// the picked address.
/// </summary>
public partial class ServerIPCangePopViewModel : StartPageViewModel
{
    [ObservableProperty]
    bool showIPList = true;

    [ObservableProperty]
    bool showSwitchIPto;

    [ObservableProperty]
    string switchIPto;

    // Raised when the list gives way to the smaller "switching" view.
    public event Action ChangePageSizeEven;

    /// <summary>
    /// Restarts the REST and MQTT services on the picked interface. Returns (true, new server IP), or
    /// (false, message) when nothing is picked or the switch fails.
    /// </summary>
    public async Task<(bool, string)> GotoMain()
    {
        var item = selectInterfaceIP;
        if (item?.IPAddress == null)
            return (false, App.LocManager["StartPage_SelectNI"]);

        ShowIPList = false;
        ShowSwitchIPto = true;
        SwitchIPto = "Switching to " + item.IPAddress + " ...";
        ChangePageSizeEven?.Invoke();

        var result = await ServerIPSwitcher.SwitchAsync(item.IPAddress, item.InterfaceID, item.IP);
        return result.Success ? (true, result.ServerIP) : (false, App.LocManager["ServerIPAutoChangePage_SwitchFail"] + result.Detail);
    }
}
