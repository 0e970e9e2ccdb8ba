namespace SmartDockDeploymentApp.ViewModels.Device
{
    /// <summary>
    /// Scanning comes first, so an unassigned stage field defaults to it.
    /// </summary>
    public enum AddDeviceStage
    {
        Scanning,
        Scanned,
        Adding
    }
}
