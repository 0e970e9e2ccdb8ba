namespace RestfulAPI_Server.Utils
{
    /// <summary>
    /// Member order fixes the underlying values: NotActivatedYet is 0.
    /// </summary>
    public enum LicensKeyStatus
    {
        NotActivatedYet,
        Activated,
        Transferred
    }

    public enum LicensKeyAction
    {
        UpgradeRequest,
        TransferRequest
    }
}
