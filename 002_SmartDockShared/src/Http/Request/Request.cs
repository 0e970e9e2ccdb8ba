using SmartDockShared.Http.Response;

namespace SmartDockShared.Http.Request
{
    public struct LoginRequest
    {
        public string email { get; set; }
        public string password { get; set; }
    }

    public struct RefreshTokenRequest
    {
        public string refreshToken { get; set; }
    }

    public struct CreateMqttCertRequest
    {
        public string id { get; set; }
        public string entityID { get; set; }
        public string entityType { get; set; }
        public string siteID { get; set; }
    }

    /// <summary>
    /// Shape for creating a dock. Its MAC entries use DockMac, which unlike DockMACData has no id.
    /// </summary>
    public struct CreateDockRequest
    {
        public string id { get; set; }
        public string name { get; set; }
        public string model { get; set; }
        public DockMac[] macs { get; set; }
        public string serialNo { get; set; }
        public string siteMqttCertID { get; set; }
        public DeviceProtocolProfile bleMeshProfile { get; set; }
        public DeviceFirmware firmware { get; set; }
        public CoordinateData loc { get; set; }
        public int numAudios { get; set; }
        public int numEthernets { get; set; }
        public int numHDMIs { get; set; }
        public int numDPs { get; set; }
        public int numUSBTypeAs { get; set; }
        public int numUSBTypeCs { get; set; }
        public NestId[] groups { get; set; }
        public string locationID { get; set; }
        public string uplinkGroupID { get; set; }
        public string wifiAP { get; set; }
        public string siteID { get; set; }
    }

    public struct DockMac
    {
        public string name { get; set; }
        public string mac { get; set; }
    }

    /// <summary>
    /// CreateDock copies these port counts field by field into DockData.
    /// </summary>
    public struct DockPortNums
    {
        public int numAudios { get; set; }
        public int numEthernets { get; set; }
        public int numHDMIs { get; set; }
        public int numDPs { get; set; }
        public int numUSBTypeAs { get; set; }
        public int numUSBTypeCs { get; set; }
    }

    public struct CreateNameRequest
    {
        public string id { get; set; }
        public string name { get; set; }
        public string siteID { get; set; }
    }

    /// <summary>
    /// One patch operation: op applied at path with value. value is typed object, so any JSON value
    /// fits.
    /// </summary>
    public struct PatchRequest
    {
        public string op { get; set; }
        public string path { get; set; }
        public object value { get; set; }
    }

    /// <summary>
    /// Wraps a list of id references under content.
    /// </summary>
    public struct IdsRequest
    {
        public NestId[] content { get; set; }
    }
}
