namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /Dockconfs endpoint: one configuration per bound dock.
    /// </summary>
    public class Dockconfs
    {
        public int code { get; set; }
        public List<Dockconf> content { get; set; } = new List<Dockconf>();
    }

    public class Dockconf
    {
        public string dockID { get; set; }
        public string href { get; set; }
        public string id { get; set; }
        public string siteID { get; set; }
        public int idleTimeInSec { get; set; }
        public int ethStatus { get; set; }
    }
}
