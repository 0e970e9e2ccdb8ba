namespace SmartDockShared.Models
{
    /// <summary>
    /// Fields default to empty strings here, while OSD_MQTT_Task leaves them null.
    /// </summary>
    public class OSD_MQTT_ASK
    {
        public string ID { get; set; } = "" ;
        public string UUID { get; set; } = "";
        public string Errormessage { get; set; } = "";
    }
    public class OSD_MQTT_Task
    {
        public string? ID { get; set; }
        public string? UUID { get; set; }
        public int OptionNumber { get; set; }
        public string? Errormessage { get; set; }
    }
}
