namespace RestfulAPI_SimDatabase
{
    /// <summary>
    /// The server's identity and settings kept in ServerData/ServerData.json.
    /// </summary>
    public class Server_Data_DockNavi
    {
        public string UplinkGroup { get; set; }
        public string TimeTick { get; set; }
        public int IdlingTime { get; set; }
        public List<string> DocksID { get; set; } = new List<string>();
        public string NetInterfaceAndIP { get; set; } = "";
        public NetworkFingerprint NetworkFingerprint_Current { get; set; }
        public NetworkFingerprint NetworkFingerprint_Verified { get; set; }
    }

    /// <summary>
    /// The network the server was on: the NIC, its address and its gateway.
    /// </summary>
    public class NetworkFingerprint
    {
        public string NICId { get; set; }
        public string NICMAC { get; set; }
        public string NICName { get; set; }
        public string NICType { get; set; }
        public string IP { get; set; }
        public int? PrefixLength { get; set; }
        public string GatewayIP { get; set; }
        public string GatewayMAC { get; set; }
        public string DhcpServer { get; set; }
        public string DnsSuffix { get; set; }
        public bool Verified { get; set; }
        public string VerifiedTime { get; set; }
    }

    /// <summary>
    /// One entry of DebugData/DebugData.json.
    /// </summary>
    public class Debug_Check_Data
    {
        public string UUID { get; set; }
        public string Model { get; set; }
    }

    /// <summary>
    /// The description file of a firmware package folder in FW_File.
    /// </summary>
    public class FW_Json
    {
        public string name { get; set; }
        public string version { get; set; }
        public string date { get; set; }
        public string desc { get; set; }
    }
}
