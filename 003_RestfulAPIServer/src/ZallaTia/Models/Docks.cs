namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /Docks endpoint and the store of every bound dock.
    /// </summary>
    public class Docks
    {
        public int code { get; set; }
        /// <summary>
        /// Starting empty makes a store with no docks serialise as an empty list.
        /// </summary>
        public List<Dock_Restful_API> content { get; set; } = new List<Dock_Restful_API>();
    }

    public class Dock_Restful_API
    {
        public BleMeshProfile bleMeshProfile { get; set; }
        public bool deleted { get; set; }
        public DockConfig dockConfig { get; set; }
        public Firmware_API firmware { get; set; }
        public FirmwareQueried firmwareQueried { get; set; }
        /// <summary>
        /// The list properties here (groups, macs, appKeys, firmlets, coordinates) have no
        /// initializer, so they stay null until set.
        /// </summary>
        public List<Group_RestfulAPI> groups { get; set; }
        public string href { get; set; }
        public string id { get; set; }
        public long lastDockStatusDate { get; set; }
        public string lastDockStatusID { get; set; }
        public Loc_API loc { get; set; }
        public string locationID { get; set; }
        public List<Mac_API> macs { get; set; }
        public string model { get; set; }
        /// <summary>
        /// The dock's own certificate id and the site certificate id at siteMqttCertID are separate
        /// values.
        /// </summary>
        public string mqttCertID { get; set; }
        public string name { get; set; }
        public int numAudios { get; set; }
        public int numDPs { get; set; }
        public int numEthernets { get; set; }
        public int numHDMIs { get; set; }
        public int numUSBTypeAs { get; set; }
        public int numUSBTypeCs { get; set; }
        public string serialNo { get; set; }
        public string siteID { get; set; }
        public string siteMqttCertID { get; set; }
        public string uplinkGroupID { get; set; }
        public string wifiAP { get; set; }
        public string zoneID { get; set; }
    }

    public class BleMeshProfile
    {
        public List<string> appKeys { get; set; }
        public int beginAddr { get; set; }
        public string deviceKey { get; set; }
        public string id { get; set; }
        public bool proxyFeature { get; set; }
        public string uuid { get; set; }
    }

    public class DockConfig
    {
        public string id { get; set; }
        public int idleTimeInSec { get; set; }
    }

    public class Firmware_API
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }

    public class FirmwareQueried
    {
        public string id { get; set; }
        public long last { get; set; }
        public List<Firmlet> firmlets { get; set; }
    }

    public class Firmlet
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }

    public class Group_RestfulAPI
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Loc_API
    {
        public string type { get; set; }
        public List<double> coordinates { get; set; }
    }

    public class Mac_API
    {
        public string id { get; set; }
        public string mac { get; set; }
        public string name { get; set; }
    }
}
