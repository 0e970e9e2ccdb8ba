namespace SmartDockDeploymentApp.Pages.Dashboard;

/// <summary>
/// Slot indices of the dashboard charts. Each order matches the Values_* arrays that
/// Dock.GetDocksDashboardData fills (002 Models/Dock.cs): power {in use, not in use, power off,
/// offline}; port {connected, not connected, offline, not controllable}; firmware {current,
/// outdated, unknown latest}; USB type columns {USB-C, USB} (DockStatusMQTT.cs).
/// </summary>
public static class DatabaseConfig
{
    public enum PowerUseStatus_Index { InUsed, Not_InUsed, PowerOff, Offline }

    public enum PortStatus_Index { InUse, Not_InUse, Offline, NotSupport }

    public enum FirmwareStatus_Index { Uptodate, NotUptodate, FWPackage_NotAvailable }

    public enum USBType_Index { TYPE_C, TYPE_A }
}
