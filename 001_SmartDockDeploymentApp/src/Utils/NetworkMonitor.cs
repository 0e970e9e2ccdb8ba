using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using RestfulAPI_Server.Web;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Watches the target NIC through NetworkChange. Two debounced checks follow each change: a 3 s
    /// address check and a 12 s loss check.
    /// </summary>
    public static class NetworkMonitor
    {
        static string? _targetNICId;

        /// <summary>
        /// Also mirrored into the SDK so both sides watch the same NIC.
        /// </summary>
        public static string? TargetNICId
        {
            get => _targetNICId;
            set
            {
                _targetNICId = value;
                SmartDockShared.SmartDockSDK.TargetNICId = value;
            }
        }
        /// <summary>
        /// True when the target NIC is present, up, has an address, and that address equals the
        /// server IP. NetworkMonitorEvent fires only when this value flips.
        /// </summary>
        static bool LastStatus = false;
        static System.Timers.Timer? DebounceTimer;
        const int DebounceMilliseconds = 3000;
        public delegate void NetworkMonitorEventHandler(bool anyInterface, bool interfaceIsUp, bool interfaceHasIP, bool sameIP, IPAddress? interfaceIP);
        public delegate void ServerIPChangedEventHandler(IPAddress newIPAddress);
        public delegate void NetworkLostEventHandler();
        public delegate void NetworkLostCheckingEventHandler(bool checking);
        public static event NetworkMonitorEventHandler? NetworkMonitorEvent;
        public static event ServerIPChangedEventHandler? ServerIPChangedEvent;
        public static event NetworkLostEventHandler? NetworkLostEvent;
        public static event NetworkLostCheckingEventHandler? NetworkLostCheckingEvent;
        static System.Timers.Timer? LostDebounceTimer;
        const int LostDebounceMilliseconds = 12000;

        /// <summary>
        /// Assumes a healthy start, so the first event reports a failure. Each call adds another
        /// handler to NetworkAddressChanged.
        /// </summary>
        public static void NetworkMonitorStart(string targetNICId)
        {
            TargetNICId = targetNICId;
            LastStatus = true;
            NetworkChange.NetworkAddressChanged += NetworkAddressChangedCallback;
        }

        /// <summary>
        /// Re-syncs LastStatus without raising NetworkMonitorEvent.
        /// </summary>
        public static void RefreshLastStatus()
        {
            try
            {
                GetInterfaceStatus(out var anyInterface, out var interfaceIsUp, out var interfaceHasIP, out var sameIP, out var interfaceIP);
                LastStatus = anyInterface && interfaceIsUp && interfaceHasIP && sameIP;
            }
            catch
            {
            }
        }

        public static void GetInterfaceStatus(out bool anyInterface, out bool interfaceIsUp, out bool interfaceHasIP, out bool sameIP, out IPAddress? interfaceIP)
        {
            var targetInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Id == TargetNICId);

            // The server IP's address family picks the interface address, with IPv4 when no server
            // IP is set.
            var currentFamily = RestfulAPI_ServerIP.ServerIP?.AddressFamily ?? AddressFamily.InterNetwork;

            interfaceIP = targetInterface?.GetIPProperties()?
                .UnicastAddresses?.FirstOrDefault(a => a.Address != null && a.Address.AddressFamily == currentFamily)?
                .Address;

            anyInterface = targetInterface != null;
            interfaceIsUp = targetInterface?.OperationalStatus == OperationalStatus.Up;
            // Counts unicast addresses of any family, so this can be true while interfaceIP is
            // null.
            interfaceHasIP = targetInterface?.GetIPProperties()?.UnicastAddresses?.Count > 0;
            sameIP = interfaceIP is not null && interfaceIP.ToString() == RestfulAPI_ServerIP.ServerIP.ToString();
        }

        /// <summary>
        /// Every address change restarts both timers. A burst of changes therefore leads to one
        /// check 3 s and one 12 s after the last change.
        /// </summary>
        public static void NetworkAddressChangedCallback(object? sender, EventArgs e)
        {
            try
            {
                GetInterfaceStatus(out bool anyInterface, out bool interfaceIsUp, out bool interfaceHasIP, out bool sameIP, out IPAddress? interfaceIP);

                var nowStatus = anyInterface && interfaceIsUp && interfaceHasIP && sameIP;

                if (LastStatus != nowStatus)
                {
                    LastStatus = nowStatus;
                    NetworkMonitorEvent?.Invoke(anyInterface, interfaceIsUp, interfaceHasIP, sameIP, interfaceIP);
                }

                RestartDebounceTimer();
                RestartLostDebounceTimer();
            }
            catch
            {
            }
        }

        static void RestartLostDebounceTimer()
        {
            if (LostDebounceTimer == null)
            {
                LostDebounceTimer = new System.Timers.Timer(LostDebounceMilliseconds);
                LostDebounceTimer.AutoReset = false;
                LostDebounceTimer.Elapsed += LostDebounceTimer_Elapsed;
            }

            LostDebounceTimer.Stop();
            LostDebounceTimer.Start();

            try
            {
                // Reports true while the target has no usable IPv4 address. The 12 s loss check is
                // then pending.
                NetworkLostCheckingEvent?.Invoke(GetTargetNICIPv4() == null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always clears the checking flag before deciding. Network loss is only raised for an IPv4
        /// server whose NIC still has no usable IPv4 address after 12 s.
        /// </summary>
        static void LostDebounceTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (RestfulAPI_ServerIP.ServerIP == null || RestfulAPI_ServerIP.ServerIP.AddressFamily != AddressFamily.InterNetwork)
                {
                    NetworkLostCheckingEvent?.Invoke(false);
                    return;
                }

                var ip = GetTargetNICIPv4();

                if (ip != null)
                {
                    NetworkLostCheckingEvent?.Invoke(false);
                    return;
                }

                NetworkLostCheckingEvent?.Invoke(false);
                NetworkLostEvent?.Invoke();
            }
            catch
            {
            }
        }

        static void RestartDebounceTimer()
        {
            if (DebounceTimer == null)
            {
                DebounceTimer = new System.Timers.Timer(DebounceMilliseconds);
                DebounceTimer.AutoReset = false;
                DebounceTimer.Elapsed += DebounceTimer_Elapsed;
            }

            DebounceTimer.Stop();
            DebounceTimer.Start();
        }

        /// <summary>
        /// Raises ServerIPChanged only when the NIC is up with an address different from the server
        /// IP. It also needs a non-link-local IPv4 address that differs from the server's.
        /// </summary>
        static void DebounceTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (RestfulAPI_ServerIP.ServerIP == null || RestfulAPI_ServerIP.ServerIP.AddressFamily != AddressFamily.InterNetwork)
                {
                    return;
                }

                GetInterfaceStatus(out bool anyInterface, out bool interfaceIsUp, out bool interfaceHasIP, out bool sameIP, out IPAddress? interfaceIP);

                if (!anyInterface || !interfaceIsUp || !interfaceHasIP || sameIP)
                {
                    return;
                }

                var ip = GetTargetNICIPv4();
                if (ip == null)
                {
                    return;
                }

                var oldIP = RestfulAPI_ServerIP.ServerIP.ToString();
                var newIP = ip.ToString();

                if (newIP == oldIP)
                {
                    return;
                }

                ServerIPChangedEvent?.Invoke(ip);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the first IPv4 address, skipping self-assigned 169.254.x.x ones. Returns null
        /// when the NIC is missing, down, or reading it throws.
        /// </summary>
        public static IPAddress? GetTargetNICIPv4()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Id == TargetNICId);

                if (nic == null || nic.OperationalStatus != OperationalStatus.Up)
                {
                    return null;
                }

                foreach (var info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !info.Address.ToString().StartsWith("169.254."))
                    {
                        return info.Address;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
        public static string GetTargetNICName()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                                .FirstOrDefault(n => n.Id == TargetNICId);

                return nic == null ? "" : nic.Name;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// The three lists are parallel: index i in each refers to one address. An interface
        /// appears once per address. Only up Wi-Fi and Ethernet adapters with IPv4 or IPv6
        /// addresses are listed. Descriptions containing virtual, vmware or hyper-v are excluded in
        /// any case.
        /// </summary>
        public static void Get_All_IPAddress(out List<string> netInterfaces, out List<IPAddress> addresses, out List<NetworkInterface> networkInterfacesOut)
        {
            // Get a list of all network interfaces (usually one per network card, dialup, and VPN connection) 
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            netInterfaces = new List<string>();
            addresses = new List<IPAddress>();
            networkInterfacesOut = new List<NetworkInterface>();

            foreach (NetworkInterface netInterface in networkInterfaces)
            {
                if (netInterface.OperationalStatus == OperationalStatus.Up)
                {
                    string desc = netInterface.Description.ToLower();

                    if (desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("hyper-v"))
                        continue;
                    
                    // Read the IP configuration for each network
                    IPInterfaceProperties properties = netInterface.GetIPProperties();

                    // Each network interface may have multiple IP addresses
                    foreach (IPAddressInformation address in properties.UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork && 
                            address.Address.AddressFamily != AddressFamily.InterNetworkV6)
                            continue;

                        if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            addresses.Add(address.Address);
                            netInterfaces.Add(netInterface.Name);
                            networkInterfacesOut.Add(netInterface);
                        }
                    }
                }
            }
        }
    }
}
