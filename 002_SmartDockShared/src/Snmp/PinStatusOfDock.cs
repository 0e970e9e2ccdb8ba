namespace SmartDockShared.Snmp
{
    enum PinStatusOfDock
    {
        /// <summary>
        /// Value 0, so an unassigned PinStatusOfDock reads as NoPing.
        /// </summary>
        NoPing,
        NotMatch,
        SameAsDock
    }
}
