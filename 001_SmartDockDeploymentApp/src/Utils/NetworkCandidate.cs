using System;
using System.Net;
using Microsoft.Maui.Storage;
using RestfulAPI_SimDatabase;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// A live adapter snapshot that GetScore and GetMatchLevel compare against a stored
    /// fingerprint. It keeps IPAddress objects where the fingerprint keeps strings.
    /// </summary>
    public class NetworkCandidate
    {
        public string NICId { get; set; } = "";
        public string NICMAC { get; set; } = "";
        public string NICName { get; set; } = "";
        public string NICType { get; set; } = "";

        public IPAddress? IPAddress { get; set; }
        public int PrefixLength { get; set; }

        public int InterfaceIndex { get; set; }

        public IPAddress? GatewayIPAddress { get; set; }
        /// <summary>
        /// Describe prints "-" when this is empty, so a missing gateway MAC stays visible in the
        /// log.
        /// </summary>
        public string GatewayMAC { get; set; } = "";

        public string DhcpServer { get; set; } = "";
        public string DnsSuffix { get; set; } = "";

        public string Describe()
        {
            return $"NIC[{NICName}] Type={NICType} IP={IPAddress}/{PrefixLength} Gateway={GatewayIPAddress} " +
                   $"GatewayMAC={(GatewayMAC.Length == 0 ? "-" : GatewayMAC)} DHCP={DhcpServer} DnsSuffix={DnsSuffix}";
        }
    }
}
