using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using MQTTnet.Protocol;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using System.Net.Http.Headers;
using Serilog;
namespace SmartDockShared.Snmp
{
    /// <summary>
    /// Used to record Device Object Identifier
    /// </summary>
    public class DeviceOID
    {
        public DeviceOID()
        {
        }
        /// <summary>
        /// This is the standard MIB-II sysDescr.0 scalar used to probe for devices.
        /// </summary>
        public static readonly ObjectIdentifier DISCOVER_OID = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");
        /// <summary>
        /// The vendor enterprise arc. The scalars below sit under its .1.3 branch, and the trailing
        /// .0 addresses the single scalar instance.
        /// </summary>
        public static readonly ObjectIdentifier Vendor = new ObjectIdentifier("1.3.6.1.4.1.26381");
        public static readonly ObjectIdentifier UUID = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.1.0");
        public static readonly ObjectIdentifier Model = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.2.0");
        public static readonly ObjectIdentifier ProvisionStatus = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.3.0");
        public static readonly ObjectIdentifier ConnectionStatus = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.4.0");
        public static readonly ObjectIdentifier MQTTStatus = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.5.0");
        public static readonly ObjectIdentifier IPAddress = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.6.0");
        public static readonly ObjectIdentifier MCUMACAddress = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.7.0");
        public static readonly ObjectIdentifier DeviceStatus = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.8.0");
        public static readonly ObjectIdentifier ConnectionQuality = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.9.0");
        public static readonly ObjectIdentifier DeviceName = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.10.0");
        public static readonly ObjectIdentifier DeviceLocation = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.11.0");
        public static readonly ObjectIdentifier DeviceKey = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.12.0");
        public static readonly ObjectIdentifier ServerUrl = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.13.0");
        public static readonly ObjectIdentifier SerialNo = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.14.0");
        public static readonly ObjectIdentifier EthMACAddress = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.15.0");
        public static readonly ObjectIdentifier ClearProvisionFlag = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.16.0");
        public static readonly ObjectIdentifier PinCode = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.17.0");
        public static readonly ObjectIdentifier GetLogCount = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.18.0");
        public static readonly ObjectIdentifier GetLogIndex = new ObjectIdentifier("1.3.6.1.4.1.26381.1.3.19.0");
    }

    /// <summary>
    /// Only the IEquatable&lt;T&gt; method is defined. object.Equals and GetHashCode keep the
    /// default field-wise struct behaviour.
    /// </summary>
    public struct DiscoveredDevice : IEquatable<DiscoveredDevice>
    {
        public IPAddress IPAddress { get; set; }
        public string ModelName { get; set; }
        public DeviceVariable Variable { get; set; }

        public bool Equals(DiscoveredDevice other)
        {
            // Only the address bytes are compared, so ModelName and Variable are ignored. IPv4 and
            // IPv4-mapped IPv6 forms differ in length and compare unequal. A null IPAddress on
            // either side throws.
            return IPAddress.GetAddressBytes().SequenceEqual(other.IPAddress.GetAddressBytes());
        }

        public override string ToString()
        {
            // Model and address go on the first line, followed by the multi-line Variable block.
            return $"{ModelName}({IPAddress})\n{Variable}";
        }
    }

    public struct DeviceVariable
    {
        public Guid UUID { get; set; }
        public string Model { get; set; }
        public bool IsProvisioned { get; set; }
        public int NetworkConnectionStatus { get; set; }
        public int MQTTConnectionStatus { get; set; }
        public IPAddress IPAddress { get; set; }
        public string MCUMACAddress { get; set; }
        public string EthMACAddress { get; set; }
        public string SerialNo { get; set; }
        public int NetworkConnectionQuality { get; set; }

        public string ServerUrl { get; set; }
        public int ClearProvisionFlag { get; set; }
        public bool Has_ClearProvision_Endpoint { get; set; }

        public string PingCode { get; set; }
        public bool Has_PingCode_Endpoint { get; set; }
        // Users of the dock; null or 0 means free. No OID reports it yet.
        public int? Users { get; set; }

        public override string ToString()
        {
            return $"  ╔ UUID={UUID}\n" +
                $"  ╠ Model={Model}\n" +
                $"  ╠ IsProvisioned={IsProvisioned}\n" +
                $"  ╠ NetworkConnectionStatus={NetworkConnectionStatus}\n" +
                $"  ╠ MQTTConnectionStatus={MQTTConnectionStatus}\n" +
                $"  ╠ IPAddress={IPAddress}\n" +
                $"  ╠ MAC=[{MCUMACAddress}, {EthMACAddress}]\n" +
                $"  ╠ SerialNo={SerialNo}\n" +
                $"  ╠ NetworkConnectionQuality={NetworkConnectionQuality}\n" +
                $"  ╚ ServerUrl={ServerUrl}\n" +
                $"  ╚ PingCode={PingCode}\n" +
                $"  ╚ ClearProvisionFlag={ClearProvisionFlag}";
        }
    }
}
