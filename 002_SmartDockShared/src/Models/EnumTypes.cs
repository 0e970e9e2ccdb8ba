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
        Abnormal,
        Cancelling,
        AbortError
    }

    public enum ServerType
    {
        Default = 0,       // 默认值
        Customize = 1       // 自定义值
    }

    /// <summary>
    /// The MQTT connection status a dock reports over SNMP; 1 is connected.
    /// </summary>
    public static class Dock_MQTTConnStatus
    {
        public const int Unregistered = 0;
    }

    public enum PortType
    {
        Usb,
        Display,
        Ethernet,
        Audio
    }
}
