namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /Firmwareurls endpoint: the firmware packages found in FW_File.
    /// </summary>
    public class Firmwareurls
    {
        public int code { get; set; }
        public List<FirmZIP> content { get; set; } = new List<FirmZIP>();
    }

    public class FirmZIP
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string desc { get; set; }
        public string siteID { get; set; }
        public string Date { get; set; }
        /// <summary>
        /// Starts empty, so a package with no firmlets lists none rather than null.
        /// </summary>
        public List<Firmlets> firmlets { get; set; } = new List<Firmlets>();
    }

    public class Firmlets
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Each firmlet carries its own url and sha256.
        /// </summary>
        public string sha256 { get; set; }
        public string url { get; set; }
    }
}
