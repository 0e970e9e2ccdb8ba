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

    public class Schedule
    {
        public string id { get; set; }
    }
}
