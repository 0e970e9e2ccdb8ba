namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade
{
    public class OTAProgressReport
    {
        public string? sessID { get; set; }
        public int? meshAddr { get; set; }
        public string? fwUpgradeID { get; set; }
        /// <summary>
        /// Not nullable, so a missing value reads as 0.
        /// </summary>
        public float progress { get; set; }
    }

    public class OTAProgressResult
    {
        public string? sessID { get; set; }
        public int? meshAddr { get; set; }
        public string? fwUpgradeID { get; set; }
        /// <summary>
        /// Null when no code was given.
        /// </summary>
        public int? code { get; set; }
    }
}
