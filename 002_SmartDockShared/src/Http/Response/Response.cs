namespace SmartDockShared.Http.Response
{
    /// <summary>
    /// Response shapes for the cloud API, with property names following the JSON field names.
    /// Because these are structs, missing fields keep defaults: null strings and arrays, and zero
    /// numbers.
    /// </summary>
    public struct VersionResponse
    {
        public int code { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// Generic envelope holding a status code and the typed payload in content.
    /// </summary>
    public struct DataResponse<T>
    {
        public int code { get; set; }
        public T content { get; set; }
    }

    public struct DeletedResponse
    {
        public int code { get; set; }
        public int total { get; set; }
    }

    /// <summary>
    /// Read by EnsureSuccessResponse on a failed request. msg becomes the exception message.
    /// </summary>
    public struct ErrorResponse
    {
        public string msg { get; set; }
        public int code { get; set; }
    }

    /// <summary>
    /// accessToken is what JwtRefreshHandler puts in the Bearer header after a refresh.
    /// </summary>
    public struct LoginData
    {
        public string id { get; set; }
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
    }

    public struct UserData
    {
        public string id { get; set; }
        public string email { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public string mqttCertID { get; set; }
    }

    public struct SiteData
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public struct UserOwnsSiteData
    {
        public string id { get; set; }
        public string email { get; set; }
        public string modelID { get; set; }
        public int role { get; set; }
        public string userID { get; set; }
    }

    public struct MqttInfoData
    {
        public string uri { get; set; }
        public string rootCA { get; set; }
        public string topicRoot { get; set; }
    }

    public struct MqttCertData
    {
        public string id { get; set; }
        public string entityID { get; set; }
        public string certificatePem { get; set; }
        public string publicKey { get; set; }
        public string privateKey { get; set; }
    }

    /// <summary>
    /// CreateDock fills macs with two entries, IoT and Ethernet, and sets mac to an empty string.
    /// </summary>
    public struct DockData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string model { get; set; }
        public string mac { get; set; }
        public string serialNo { get; set; }
        public DockMACData[] macs { get; set; }
        public DeviceProtocolProfile bleMeshProfile { get; set; }
        public CoordinateData loc { get; set; }
        public string locationID { get; set; }
        public string zoneID { get; set; }
        public string siteMqttCertID { get; set; }
        /// <summary>
        /// Null when the dock was created without a group.
        /// </summary>
        public NestId[] groups { get; set; }
        public DeviceFirmware firmware { get; set; }
        public FirmwareQueriedData firmwareQueried { get; set; }
        public string wifiAP { get; set; }
        public string siteID { get; set; }
        public int numUSBTypeAs { get; set; }
        public int numUSBTypeCs { get; set; }
        public int numDPs { get; set; }
        public int numHDMIs { get; set; }
        public int numAudios { get; set; }
        public int numEthernets { get; set; }
        public string lastDockStatusID { get; set; }
    }

    public struct DeviceProtocolProfile
    {
        public string uuid { get; set; }
        public string deviceKey { get; set; }
        public int beginAddr { get; set; }
    }

    public struct DeviceFirmware
    {
        public string model { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// CreateDock uses type point with coordinates (-1, -1).
    /// </summary>
    public struct CoordinateData
    {
        public string type { get; set; }
        public double[] coordinates { get; set; }
    }

    /// <summary>
    /// Wraps a bare id where one entity refers to another.
    /// </summary>
    public struct NestId
    {
        public string id { get; set; }
    }

    public struct FirmwareQueriedData
    {
        public FirmwareLetData[] firmlets { get; set; }
    }

    public struct FirmwareLetData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string url { get; set; }
    }

    public struct DockMACData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string mac { get; set; }
    }

    public struct DockStatusData
    {
        public string id { get; set; }
        public string dockID { get; set; }
        public bool isLinkedToHost { get; set; }
        public bool isPowerOn { get; set; }
        public bool isOnline { get; set; }
        public bool isPwrBtnEnabled { get; set; }
        public DockPortData[] usbs { get; set; }
        public DockPortData[] hdmis { get; set; }
        public DockPortData[] ethernets { get; set; }
        public DockPortData[] dps { get; set; }
        public DockPortData[] audios { get; set; }
        public double createdAt { get; set; }

        public struct DockPortData
        {
            public int index { get; set; }
            public bool isBad { get; set; }
            public bool isConnected { get; set; }
            public bool isDataTransferring { get; set; }
            public bool isEnabled { get; set; }
            public bool isOvercurrent { get; set; }
            public string type { get; set; }
        }
    }

    public struct LocationData
    {
        public string id { get; set; }
        public string name { get; set; }
        public NestId[] docks { get; set; }
        public double scale { get; set; }
        public string url { get; set; }
        public string siteID { get; set; }
    }

    public struct GroupData
    {
        public string id { get; set; }
        public string name { get; set; }
        public NestId[] docks { get; set; }
        public string siteID { get; set; }
    }

    public struct FirmwareData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string desc { get; set; }
        public FirmwareLetData[] firmlets { get; set; }
        public string siteID { get; set; }
    }

    /// <summary>
    /// Uplink.UpdateDataAsync matches priUplinkID and secUplinkID against the Ids of the site's
    /// docks. docks must not be null there, or the Select call throws.
    /// </summary>
    public struct UplinkData
    {
        public string id { get; set; }
        public string name { get; set; }
        public NestId[] docks { get; set; }
        public string priUplinkID { get; set; }
        public string secUplinkID { get; set; }
        public string siteID { get; set; }
    }
}
