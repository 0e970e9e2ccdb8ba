using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestfulAPI_SimDatabase;
using System.IO;
using Microsoft.Maui.Storage;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Keeps the network fingerprint in SimulationDatabase and saves it to disk. The fingerprint
    /// has a "current" sample and a "verified" baseline. Scoring compares adapters against that
    /// baseline.
    /// </summary>
    public static class NetworkFingerprintManager
    {
        /// <summary>
        /// Cleared by every new sample. MarkVerified therefore promotes each sample at most once.
        /// It is static, so it starts false in each process.
        /// </summary>
        static bool _verifiedThisRun = false;

        /// <summary>
        /// Prefers the verified fingerprint and falls back to the current one. Returns null when
        /// neither exists or reading throws.
        /// </summary>
        public static NetworkFingerprint Baseline
        {
            get
            {
                try
                {
                    if (SimulationDatabase.Server_Data_DockNavi1?.NetworkFingerprint_Verified != null)
                        return SimulationDatabase.Server_Data_DockNavi1.NetworkFingerprint_Verified;

                    return SimulationDatabase.Server_Data_DockNavi1?.NetworkFingerprint_Current;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns null for a blank id, a null address, an unknown NIC or any exception. The result
        /// is always unverified.
        /// </summary>
        public static async Task<NetworkFingerprint> CaptureAsync(string nicId, IPAddress ipAddress)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(nicId) || ipAddress == null)
                    return null;

                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Id == nicId);
                if (nic == null)
                    return null;

                var properties = nic.GetIPProperties();
                var gw = properties.GatewayAddresses?.Select(item => item.Address);
                var gatewayIP = GetFirstIPv4(gw);
                // Matched by string so the comparison doesn't depend on IPAddress equality
                // details. With no match, PrefixLength falls back to a range-based guess.
                var unicast = properties.UnicastAddresses?.FirstOrDefault(item =>
                    item.Address != null && item.Address.ToString() == ipAddress.ToString());

                var fingerprint = new NetworkFingerprint
                {
                    NICId = nic.Id,
                    NICMAC = ArpHelper.NormalizeMac(nic.GetPhysicalAddress()?.ToString()),
                    NICName = nic.Name,
                    NICType = nic.NetworkInterfaceType.ToString(),
                    IP = ipAddress.ToString(),
                    PrefixLength = unicast?.PrefixLength ?? GetDefaultPrefixLength(ipAddress),
                    GatewayIP = gatewayIP?.ToString() ?? "",
                    GatewayMAC = await ArpHelper.GetMacAsync(gatewayIP),
                    DhcpServer = GetFirstIPv4(properties.DhcpServerAddresses)?.ToString() ?? "",
                    DnsSuffix = properties.DnsSuffix ?? "",
                    Verified = false,
                    VerifiedTime = ""
                };

                return fingerprint;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the current fingerprint and persists the database. On a failed capture, the
        /// previous current fingerprint is left as it was.
        /// </summary>
        public static async Task SampleCurrentAsync(string nicId, IPAddress ipAddress, string trigger)
        {
            try
            {
                var fingerprint = await CaptureAsync(nicId, ipAddress);
                if (fingerprint == null)
                {
                    NetworkRecoveryLog.Write("Fingerprint", $"Sample failed. Trigger={trigger} NICId={nicId} IP={ipAddress}");
                    return;
                }

                SimulationDatabase.Server_Data_DockNavi1.NetworkFingerprint_Current = fingerprint;
                // Reset here so that the next MarkVerified copies this new sample instead of
                // returning early.
                _verifiedThisRun = false;
                Save();

                NetworkRecoveryLog.Write("Fingerprint", "Sampled. Trigger=" + trigger);
                NetworkRecoveryLog.WriteFingerprint("Current", fingerprint);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the current fingerprint into a new verified object with a local timestamp. Later
        /// samples then can't change the baseline.
        /// </summary>
        public static void MarkVerified()
        {
            try
            {
                if (_verifiedThisRun)
                    return;

                var current = SimulationDatabase.Server_Data_DockNavi1?.NetworkFingerprint_Current;
                if (current == null)
                    return;

                var verified = new NetworkFingerprint
                {
                    NICId = current.NICId,
                    NICMAC = current.NICMAC,
                    NICName = current.NICName,
                    NICType = current.NICType,
                    IP = current.IP,
                    PrefixLength = current.PrefixLength,
                    GatewayIP = current.GatewayIP,
                    GatewayMAC = current.GatewayMAC,
                    DhcpServer = current.DhcpServer,
                    DnsSuffix = current.DnsSuffix,
                    Verified = true,
                    VerifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                SimulationDatabase.Server_Data_DockNavi1.NetworkFingerprint_Verified = verified;
                _verifiedThisRun = true;
                Save();

                NetworkRecoveryLog.Write("Fingerprint", "A device connected back on this network, the current fingerprint is now the verified baseline.");
                NetworkRecoveryLog.WriteFingerprint("Verified", verified);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller supplies the prefix length, and nothing is looked up for it. Returns null if
        /// reading the NIC throws.
        /// </summary>
        public static async Task<NetworkCandidate?> BuildCandidateAsync(NetworkInterface nic, IPAddress ipAddress, int prefixLength)
        {
            try
            {
                var properties = nic.GetIPProperties();
                var gw = properties.GatewayAddresses?.Select(item => item.Address);
                var gatewayIP = GetFirstIPv4(gw);

                var candidate = new NetworkCandidate
                {
                    NICId = nic.Id,
                    NICMAC = ArpHelper.NormalizeMac(nic.GetPhysicalAddress()?.ToString()),
                    NICName = nic.Name,
                    NICType = nic.NetworkInterfaceType.ToString(),
                    IPAddress = ipAddress,
                    PrefixLength = prefixLength,
                    InterfaceIndex = GetInterfaceIndex(properties),
                    GatewayIPAddress = gatewayIP,
                    GatewayMAC = await ArpHelper.GetMacAsync(gatewayIP),
                    DhcpServer = GetFirstIPv4(properties.DhcpServerAddresses)?.ToString() ?? "",
                    DnsSuffix = properties.DnsSuffix ?? ""
                };

                return candidate;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subnet equality is required. A matching gateway MAC on top of that makes the match
        /// Strong, anything less is Weak. An empty baseline MAC can never give Strong.
        /// </summary>
        public static FingerprintMatchLevel GetMatchLevel(NetworkFingerprint baseline, NetworkCandidate candidate)
        {
            try
            {
                if (baseline == null || candidate?.IPAddress == null)
                    return FingerprintMatchLevel.None;

                // IP/subnet is a hard requirement. An interface that landed on the wrong
                // subnet is never a candidate, no matter what the gateway MAC says.
                if (!IsSameSubnet(baseline, candidate))
                    return FingerprintMatchLevel.None;

                var baselineGatewayMAC = ArpHelper.NormalizeMac(baseline.GatewayMAC);
                if (baselineGatewayMAC.Length > 0 && baselineGatewayMAC == candidate.GatewayMAC)
                    return FingerprintMatchLevel.Strong;

                return FingerprintMatchLevel.Weak;
            }
            catch
            {
                return FingerprintMatchLevel.None;
            }
        }

        /// <summary>
        /// The weights add up to at most 118. Example: same subnet and gateway MAC and gateway IP
        /// on a new Ethernet NIC gives 30+50+10+2 = 92. Empty baseline fields add nothing. With a
        /// null baseline, only the Ethernet bonus of 2 can count.
        /// </summary>
        public static int GetScore(NetworkFingerprint baseline, NetworkCandidate candidate)
        {
            var score = 0;

            try
            {
                if (candidate?.IPAddress == null)
                    return 0;

                if (baseline != null)
                {
                    if (IsSameSubnet(baseline, candidate))
                        score += 30;

                    var baselineGatewayMAC = ArpHelper.NormalizeMac(baseline.GatewayMAC);
                    if (baselineGatewayMAC.Length > 0 && baselineGatewayMAC == candidate.GatewayMAC)
                        score += 50;

                    if (!string.IsNullOrWhiteSpace(baseline.GatewayIP) && baseline.GatewayIP == candidate.GatewayIPAddress?.ToString())
                        score += 10;

                    if (!string.IsNullOrWhiteSpace(baseline.DhcpServer) && baseline.DhcpServer == candidate.DhcpServer)
                        score += 5;

                    if (!string.IsNullOrWhiteSpace(baseline.DnsSuffix) && baseline.DnsSuffix == candidate.DnsSuffix)
                        score += 5;

                    if (!string.IsNullOrWhiteSpace(baseline.NICId) && baseline.NICId == candidate.NICId)
                        score += 8;

                    var baselineMAC = ArpHelper.NormalizeMac(baseline.NICMAC);
                    if (baselineMAC.Length > 0 && baselineMAC == candidate.NICMAC)
                        score += 8;
                }

                if (candidate.NICType == NetworkInterfaceType.Ethernet.ToString())
                    score += 2;
            }
            catch
            {
            }

            return score;
        }

        public static bool IsSameSubnet(NetworkFingerprint baseline, NetworkCandidate candidate)
        {
            try
            {
                if (baseline == null || candidate?.IPAddress == null)
                    return false;

                if (!IPAddress.TryParse(baseline.IP, out var baselineIP) || baselineIP == null)
                    return false;

                if (baselineIP.AddressFamily != AddressFamily.InterNetwork || candidate.IPAddress.AddressFamily != AddressFamily.InterNetwork)
                    return false;

                var prefix = baseline.PrefixLength ?? candidate.PrefixLength;
                if (prefix != candidate.PrefixLength)
                    return false;

                return GetNetworkAddress(baselineIP, prefix) == GetNetworkAddress(candidate.IPAddress, prefix);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Non-IPv4 addresses and prefixes outside 0..32 come back unchanged as strings. Two such
        /// addresses then match only if they are identical.
        /// </summary>
        public static string GetNetworkAddress(IPAddress ipAddress, int prefixLength)
        {
            try
            {
                var bytes = ipAddress.GetAddressBytes();
                if (bytes.Length != 4 || prefixLength < 0 || prefixLength > 32)
                    return ipAddress.ToString();

                uint value = (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
                uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
                uint network = value & mask;

                return new IPAddress(new[]
                {
                    (byte)((network >> 24) & 0xFF),
                    (byte)((network >> 16) & 0xFF),
                    (byte)((network >> 8) & 0xFF),
                    (byte)(network & 0xFF)
                }).ToString();
            }
            catch
            {
                return ipAddress.ToString();
            }
        }

        /// <summary>
        /// 0 means no IPv4 index was available.
        /// </summary>
        public static int GetInterfaceIndex(IPInterfaceProperties properties)
        {
            try
            {
                return properties.GetIPv4Properties()?.Index ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Serializes the whole database over the file, not just the fingerprint. Write failures
        /// are ignored, so memory and disk can differ.
        /// </summary>
        static void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(SimulationDatabase.Server_Data_DockNavi1, Formatting.Indented);
                File.WriteAllText(SimulationDatabase.Server_Data_Path, json);
            }
            catch
            {
            }
        }

        static IPAddress? GetFirstIPv4(IEnumerable<IPAddress>? addresses)
        {
            try
            {
                if (addresses == null)
                    return null;

                return addresses.FirstOrDefault(item =>
                    item != null &&
                    item.AddressFamily == AddressFamily.InterNetwork &&
                    !item.Equals(IPAddress.Any));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A guess by private range: 10.x gives /8, 172.16–31 gives /16, everything else including
        /// non-IPv4 gives /24.
        /// </summary>
        static int GetDefaultPrefixLength(IPAddress ipAddress)
        {
            try
            {
                var bytes = ipAddress.GetAddressBytes();
                if (bytes.Length != 4)
                    return 24;

                if (bytes[0] == 10)
                    return 8;

                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                    return 16;

                return 24;
            }
            catch
            {
                return 24;
            }
        }
    }
}
