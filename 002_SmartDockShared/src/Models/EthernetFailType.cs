namespace SmartDockShared.Models
{
    /// <summary>
    /// Timeout is 0, so an unset value reads as Timeout.
    /// </summary>
    public enum EthernetFailType
    {
        Timeout,
        CertFail
    }
}
