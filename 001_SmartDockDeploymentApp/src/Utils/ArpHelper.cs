using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Finds hardware addresses on the local IPv4 subnet. It pings hosts so Windows resolves them,
    /// then reads the system ARP table. Failures other than cancellation give empty or partial
    /// results, not exceptions.
    /// </summary>
    public static class ArpHelper
    {
        private const int SendArpTimeoutMs = 3000;
        private const int ProbeTimeoutMs = 500;
        private const int SweepWaitMs = 1200;
        private const int MaxSweepHostCount = 254;
        private const int SweepParallelCount = 64;
        private const int ArpEntryTypeDynamic = 3;
        private const int ArpEntryTypeStatic = 4;

        [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
        private static extern int SendARP(int destIP, int srcIP, byte[] macAddr, ref int physicalAddrLen);

        [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable", ExactSpelling = true)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Field order and sizes mirror the native MIB_IPNETROW: index, address length, eight
        /// address bytes, IPv4 address, entry type. One row is 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            public int dwIndex;
            public int dwPhysAddrLen;
            public byte mac0;
            public byte mac1;
            public byte mac2;
            public byte mac3;
            public byte mac4;
            public byte mac5;
            public byte mac6;
            public byte mac7;
            public int dwAddr;
            public int dwType;
        }

        /// <summary>
        /// Asks Windows for one host's address. Returns "" for a null target, a failed call, a
        /// reply shorter than six bytes, an address FormatMac rejects, or no answer within three
        /// seconds.
        /// </summary>
        public static async Task<string> GetMacAsync(IPAddress target)
        {
            if (target == null)
                return "";

            try
            {
                var arpTask = Task.Run<string>(() =>
                {
                    try
                    {
                        byte[] macBytes = new byte[6];
                        int macLength = macBytes.Length;
                        // The address bytes are reinterpreted in memory order. On little-endian
                        // Windows the int therefore holds them in network order, as SendARP
                        // expects.
                        int ipBytes = BitConverter.ToInt32(target.GetAddressBytes(), 0);
                        int result = SendARP(ipBytes, 0, macBytes, ref macLength);
                        if (result != 0 || macLength < 6)
                            return "";

                        return FormatMac(macBytes, 6);
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                });

                // On timeout the native call keeps running on its pool thread, and its result is
                // dropped.
                var completedTask = await Task.WhenAny(arpTask, Task.Delay(SendArpTimeoutMs));
                if (completedTask != arpTask)
                    return "";

                return await arpTask;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the whole ARP table for the interface, keyed by IP text, not only the swept
        /// hosts.
        /// </summary>
        public static async Task<Dictionary<string, string>> SweepAsync(IPAddress hostIP, int prefixLength, int interfaceIndex, System.Threading.CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, string>();
            try
            {
                var hosts = EnumerateSubnetHosts(hostIP, prefixLength);
                if (hosts.Count == 0)
                    return result;

                await ProbeAsync(hosts, cancellationToken);
                // Gives late replies time to reach the ARP cache before it is read.
                await Task.Delay(SweepWaitMs, cancellationToken);
                return GetArpTable(interfaceIndex);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// Keeps only requested targets found in the table. Targets with no entry are left out.
        /// </summary>
        public static async Task<Dictionary<string, string>> ProbeAndReadAsync(List<IPAddress> targets, int interfaceIndex, System.Threading.CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, string>();
            try
            {
                if (targets == null || targets.Count == 0)
                    return result;

                await ProbeAsync(targets, cancellationToken);
                await Task.Delay(SweepWaitMs, cancellationToken);

                var foundMacByIp = GetArpTable(interfaceIndex);
                foreach (var target in targets)
                {
                    var address = target.ToString();
                    string macAddress;
                    if (foundMacByIp.TryGetValue(address, out macAddress))
                    {
                        result[address] = macAddress;
                    }
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// Ping results are ignored. The pings only make the system resolve each address, and a
        /// host that drops pings can still answer ARP. At most 64 run at once.
        /// </summary>
        private static async Task ProbeAsync(List<IPAddress> targets, System.Threading.CancellationToken cancellationToken)
        {
            using var semaphore = new System.Threading.SemaphoreSlim(SweepParallelCount);
            var tasks = new List<Task>();
            foreach (var target in targets)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Waits without the token so every acquired slot is released by its own task.
                // Cancellation only stops new pings from starting.
                await semaphore.WaitAsync(System.Threading.CancellationToken.None);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        using var ping = new Ping();
                        await ping.SendPingAsync(target, ProbeTimeoutMs);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            }

            // The semaphore is disposed after this line, so every release must have finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// An interfaceIndex of zero or less keeps rows from all interfaces. Whatever was collected
        /// before a failure is returned.
        /// </summary>
        private static Dictionary<string, string> GetArpTable(int interfaceIndex)
        {
            if (!OperatingSystem.IsWindows())
                return GetLinuxArpTable(interfaceIndex);

            var macByAddress = new Dictionary<string, string>();
            IntPtr tablePtr = IntPtr.Zero;
            try
            {
                int size = 0;
                // This first call passes no buffer and only reports the size needed.
                GetIpNetTable(IntPtr.Zero, ref size, false);
                if (size <= 0)
                    return macByAddress;

                tablePtr = Marshal.AllocCoTaskMem(size);
                // If the table grew between the two calls, this call fails and an empty map is
                // returned.
                int result = GetIpNetTable(tablePtr, ref size, false);
                if (result != 0)
                    return macByAddress;

                // Buffer layout is a 4-byte row count followed directly by the rows.
                int entryCount = Marshal.ReadInt32(tablePtr);
                IntPtr rowPtr = IntPtr.Add(tablePtr, 4);
                int rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));
                for (int i = 0; i < entryCount; i++)
                {
                    var row = (MIB_IPNETROW)Marshal.PtrToStructure(rowPtr, typeof(MIB_IPNETROW));
                    rowPtr = IntPtr.Add(rowPtr, rowSize);

                    if (interfaceIndex > 0 && row.dwIndex != interfaceIndex)
                        continue;

                    if (row.dwType != ArpEntryTypeDynamic && row.dwType != ArpEntryTypeStatic)
                        continue;

                    if (row.dwPhysAddrLen != 6)
                        continue;

                    string macAddress = FormatMac(new byte[] { row.mac0, row.mac1, row.mac2, row.mac3, row.mac4, row.mac5 }, 6);
                    if (macAddress.Length == 0)
                        continue;

                    // dwAddr is in network order, so its little-endian bytes are already the
                    // address octets. If an IP appears on several interfaces, the later row wins.
                    string ipAddress = new IPAddress(BitConverter.GetBytes(row.dwAddr)).ToString();
                    macByAddress[ipAddress] = macAddress;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (tablePtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(tablePtr);
                }
            }
            return macByAddress;
        }

        /// <summary>
        /// Linux has no iphlpapi: the kernel's table is /proc/net/arp (IP address, HW type, flags,
        /// HW address, mask, device). Only complete entries (flag 0x2) count, and the device name
        /// gives the interface index.
        /// </summary>
        private static Dictionary<string, string> GetLinuxArpTable(int interfaceIndex)
        {
            var macByAddress = new Dictionary<string, string>();
            try
            {
                var indexByName = NetworkInterface.GetAllNetworkInterfaces()
                    .ToDictionary(nic => nic.Name, nic => NetworkFingerprintManager.GetInterfaceIndex(nic.GetIPProperties()));
                foreach (string row in System.IO.File.ReadLines("/proc/net/arp").Skip(1))
                {
                    string[] fields = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 6 || (Convert.ToInt32(fields[2], 16) & 0x2) == 0)
                        continue;

                    if (interfaceIndex > 0 && (!indexByName.TryGetValue(fields[5], out int index) || index != interfaceIndex))
                        continue;

                    byte[] macBytes = PhysicalAddress.Parse(fields[3]).GetAddressBytes();
                    string macAddress = macBytes.Length == 6 ? FormatMac(macBytes, 6) : "";
                    if (macAddress.Length > 0)
                        macByAddress[fields[0]] = macAddress;
                }
            }
            catch (Exception)
            {
            }
            return macByAddress;
        }

        public static List<IPAddress> EnumerateSubnetHosts(IPAddress hostIP, int prefixLength)
        {
            var hosts = new List<IPAddress>();
            try
            {
                if (hostIP == null || hostIP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    return hosts;

                byte[] ipBytes = hostIP.GetAddressBytes();
                uint host = (uint)(ipBytes[0] << 24 | ipBytes[1] << 16 | ipBytes[2] << 8 | ipBytes[3]);
                int safePrefix = prefixLength < 24 || prefixLength > 30 ? 24 : prefixLength;
                uint mask = safePrefix == 0 ? 0 : uint.MaxValue << (32 - safePrefix);
                uint network = host & mask;
                uint broadcast = network | ~mask;
                for (uint candidate = network + 1; candidate < broadcast; candidate++)
                {
                    if (candidate == host)
                        continue;

                    if (hosts.Count >= MaxSweepHostCount)
                        break;

                    hosts.Add(new IPAddress(new byte[] {
                    (byte)(candidate >> 24),
                    (byte)((candidate >> 16) & 0xFF),
                    (byte)((candidate >> 8) & 0xFF),
                    (byte)(candidate & 0xFF)
                }));
                }
            }
            catch (Exception)
            {
            }
            return hosts;
        }

        /// <summary>
        /// Keeps only hex digits and upper-cases them, so "aa:bb:cc:dd:ee:ff" becomes
        /// "AABBCCDDEEFF". Input without exactly 12 hex digits gives "".
        /// </summary>
        public static string NormalizeMac(string mac)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mac))
                    return "";

                string hex = new string((from character in mac where Uri.IsHexDigit(character) select character).ToArray()).ToUpper();
                if (hex.Length != 12)
                    return "";

                if (hex == "000000000000")
                    return "";

                return hex;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns 12 upper-case hex digits with no separators. Gives "" for a multicast address
        /// (low bit of the first byte set) and for the broadcast address.
        /// </summary>
        private static string FormatMac(byte[] macBytes, int length)
        {
            try
            {
                if (macBytes == null || length < 6)
                    return "";

                if ((macBytes[0] & 0x01) != 0)
                    return "";

                string mac = string.Join("", from item in macBytes.Take(6) select item.ToString("X2"));
                if (mac == "000000000000" || mac == "FFFFFFFFFFFF")
                    return "";

                return mac;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
