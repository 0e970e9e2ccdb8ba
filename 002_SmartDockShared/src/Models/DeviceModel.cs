namespace SmartDockShared.Models
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown.
    /// </summary>
    public enum DeviceModel
    {
        Unknown,
        C31SMARTDOCKPD,
        DUD8070,
        DUD8380D1,
        DUD8390R1,
        DBD8400L1,
        DUD9130R1,
        SD9000P,
        CAINTGDUAL4KDOCPD,
        C31INTGTRI4KDOCPD,
        TB4INTGDUAL4KDOCPD,
        _194N_USBC_SMARTDOCK,
        _901915DM,
        DS1202_PRO,
        TUC_DS2,
        DUD8385,
        NotDefine,
    }
}
