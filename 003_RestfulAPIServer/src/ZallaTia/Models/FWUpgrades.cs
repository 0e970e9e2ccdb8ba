namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /FWUpgrades endpoint: the firmware upgrade schedules.
    /// </summary>
    public class FWUpgrades
    {
        public int code { get; set; }
        public List<Schedule> content { get; set; } = new List<Schedule>();
    }

    /// <summary>
    /// One upgrade: the dock that is told to upgrade with this id reads it here, then fetches the
    /// package firmwareID names from /Firmwareurls.
    /// </summary>
    public class Schedule
    {
        public string id { get; set; }
        public string firmwareID { get; set; }
    }
}
