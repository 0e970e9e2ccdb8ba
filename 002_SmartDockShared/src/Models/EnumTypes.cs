namespace SmartDockShared.Models
{
    /// <summary>
    /// Implicit values run 0 to 5; reordering members changes their numbers.
    /// </summary>
    public enum StatusState
    {
        InUse,
        NotInUse,
        PowerOff,
        Offline,
        Upgrading,
        Abnormal
    }

    public enum ServerType
    {
        Default = 0,       // 默认值
        Customize = 1       // 自定义值
    }

    public enum PortType
    {
        Usb,
        Display,
        Ethernet,
        Audio
    }
}
