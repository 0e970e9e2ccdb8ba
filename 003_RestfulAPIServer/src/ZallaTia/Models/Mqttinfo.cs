namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /Mqttinfo endpoint: where a dock finds the broker and its topics.
    /// </summary>
    public class Mqttinfo
    {
        public int code { get; set; }
        public List<Mqtt_Information> content { get; set; } = new List<Mqtt_Information>();
    }

    public class Mqtt_Information
    {
        public string uri { get; set; }
        public string rootCA { get; set; }
        public string topicRoot { get; set; }
        public string cmdEndpoint { get; set; }
        public string dtEndpoint { get; set; }
    }
}
