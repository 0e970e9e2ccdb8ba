using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using ZallaTia.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestfulAPI_Server.Web.Services;
using Serilog;
using SmartDockShared.Models;
using SmartDockShared.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SmartDockShared.Snmp
{
    public class SnmpManager_OTS : SnmpManager
    {
        /// <summary>
        /// Sends SNMP discovery requests to every target address and collects the answers on one
        /// socket with a background receive loop. Returns one device per responding address.
        /// Devices whose model is not enabled, whose reply cannot be read, or that are already
        /// registered here are left out.
        /// </summary>
        public override async Task<DiscoveredDevice[]> DiscoverDevicesAsync(CancellationToken cancellationToken, Custom_IP custom_IP, string pingCode)
        {
            // Keyed by the responder's address string, so only the first accepted reply from an
            // address is kept. Later datagrams from it are dropped at the ContainsKey check.
            var discovereds = new ConcurrentDictionary<string, DiscoveredDevice>();

            int networkIdentifier = custom_IP.NetworkIdentifier;
            int networkPrefix = custom_IP.NetworkPrefix;
            int subnet = custom_IP.Subnet;
            int hostIDStart = custom_IP.HostID_Range_1;
            int hostIDEnd = custom_IP.HostID_Range_2;
            // For IPv4 the host range is inclusive: 10..20 gives 11 addresses. If the end is below
            // the start, the count is zero or negative and nothing is sent.
            int ipv6Count = custom_IP.IsIPv6 ? custom_IP.IPv6Count : (hostIDEnd - hostIDStart + 1);

            // Two-stage finish. The sender sets scanFinish1 once every send has been queued. The
            // receive loop turns that into a 2-second grace deadline and sets scanFinish2.
            bool scanFinish1 = false;
            bool scanFinish2 = false;

            Log.Debug("Start SNMP device discover");

            var family = custom_IP.IsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            // -1 means replies are not filtered by scope. It stays -1 when the interface is
            // missing, lacks IPv6, or the property lookup throws.
            int targetScopeId = -1;

            if (custom_IP.IsIPv6)
            {
                var targetIface =
                    NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);

                if (targetIface != null &&
                    targetIface.Supports(NetworkInterfaceComponent.IPv6))
                {
                    try
                    {
                        targetScopeId =
                            targetIface.GetIPProperties()
                                       .GetIPv6Properties()
                                       .Index;
                    }
                    catch { }
                }
            }

            try
            {
                // The socket is bound to the server address only for IPv6 multicast, and only when
                // that address is IPv6 and not link-local. Otherwise it gets an ephemeral port on
                // any address of the family.
                bool useIpv6OriginAsSource =
                    custom_IP.IsIPv6 &&
                    custom_IP.IsIPv6Multicast &&
                    SmartDockSDK.Server_IP != null &&
                    SmartDockSDK.Server_IP.AddressFamily == AddressFamily.InterNetworkV6 &&
                    !SmartDockSDK.Server_IP.IsIPv6LinkLocal;

                // One socket both sends and receives, so replies come back to the port the
                // requests left from.
                using (var udp = useIpv6OriginAsSource
                    ? new UdpClient(new IPEndPoint(SmartDockSDK.Server_IP, 0))
                    : new UdpClient(0, family))
                {
                    try
                    {
                        udp.MulticastLoopback = true;
                        if (!custom_IP.IsIPv6)
                        {
                            // Lets sends to a broadcast address inside an IPv4 range go out
                            // instead of failing.
                            udp.EnableBroadcast = true;
                        }

                        // A far-off deadline keeps the loop running until cancellation, the grace
                        // period, or the multicast limit shortens it.
                        DateTime deadline = DateTime.Now.AddDays(100);

                        var receiveTask = Task.Run(async () =>
                        {
                            while (true)
                            {
                                if (DateTime.Now >= deadline || cancellationToken.IsCancellationRequested)
                                    break;

                                // Scan finish ---------------------------------------------------------
                                if (scanFinish1)
                                {
                                    // Cleared so the grace deadline is set only once.
                                    scanFinish1 = false;
                                    deadline = DateTime.Now.AddSeconds(2);
                                    scanFinish2 = true;

                                    Log.Warning($"Scan finish timeout started.");
                                }

                                try
                                {
                                    // Wait for data from devices
                                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                                    {
                                        // The timeout surfaces as an OperationCanceledException.
                                        // It is caught and logged below, and the loop continues,
                                        // so an idle socket still re-checks the deadline every
                                        // second.
                                        cts.CancelAfter(TimeSpan.FromSeconds(1)); // Force exit every 1 second to check the timeout

                                        var result = await udp.ReceiveAsync(cts.Token);

                                        // When the target interface is known, link-local replies
                                        // arriving on another interface are ignored.
                                        if (family == AddressFamily.InterNetworkV6 &&
                                            targetScopeId != -1 &&
                                            result.RemoteEndPoint.Address.IsIPv6LinkLocal &&
                                            result.RemoteEndPoint.Address.ScopeId != targetScopeId)
                                        {
                                            continue;
                                        }
                                        // Parsed with an empty user registry, so replies are read
                                        // without any stored credentials.
                                        var msgList = Lextm.SharpSnmpLib.Messaging.MessageFactory.ParseMessages(result.Buffer, 0, result.Buffer.Length, new Lextm.SharpSnmpLib.Security.UserRegistry());

                                        foreach (var msg in msgList)
                                        {
                                            // A discovery request from GetNextDiscovery is
                                            // normally answered with a Report PDU, so both Report
                                            // and GetResponse count as a reply. Every other PDU
                                            // type is ignored.
                                            if (msg.Pdu().TypeCode == SnmpType.ResponsePdu || msg.Pdu().TypeCode == SnmpType.ReportPdu)
                                            {
                                                string ipAddress = result.RemoteEndPoint.Address.ToString();

                                                // Leaves only the loop over this datagram's
                                                // messages. The receive loop carries on.
                                                if (discovereds.ContainsKey(ipAddress))
                                                {
                                                    // Already discovered, stop handling this reply.
                                                    break;
                                                }
                                                try
                                                {
                                                    // Awaited inside the receive loop, so no other
                                                    // datagram is read during this query's 2000 ms
                                                    // timeout.
                                                    Variable[] vars = await GetDeviceDataV3Async(ipAddress, new OctetString("lwip"), GetDeviceDataV3Delay);

                                                    DeviceVariable? deviceVariable = TryParseDeviceVariable(vars, result.RemoteEndPoint.Address);
                                                    if (deviceVariable.HasValue)
                                                    {
                                                        // When a device is found during the final timeout -> extend it to 2500 ms
                                                        if (((DateTime.Now.AddMilliseconds(2500)) > deadline) & scanFinish2)
                                                        {
                                                            deadline = DateTime.Now.AddMilliseconds(2500);
                                                        }

                                                        DeviceModel deviceModel = DeviceModel.Unknown;

                                                        try
                                                        {
                                                            // First throws when no enabled model has this real
                                                            // name. The catch below treats that as unsupported
                                                            // and skips the device.
                                                            deviceModel = DeviceModelHelper.Enable_Model.First(m => DeviceModelHelper.Get_DeviceModelRealName(m) == deviceVariable.Value.Model);
                                                        }
                                                        catch
                                                        {
                                                            DiagnosticLog.Write(ipAddress, "Discover Skipped", "Model Not Supported",
                                                                $"Model={deviceVariable.Value.Model} is not in this APP's supported model list, so the device was left out of the scan result. " +
                                                                $"SerialNo={deviceVariable.Value.SerialNo}, UUID={deviceVariable.Value.UUID}");
                                                            // Moves on to the next message in the same datagram.
                                                            continue;
                                                        }

                                                        // Covers a match that resolves to Unknown itself.
                                                        if (deviceModel == DeviceModel.Unknown)
                                                        {
                                                            DiagnosticLog.Write(ipAddress, "Discover Skipped", "Model Not Supported",
                                                                $"Model={deviceVariable.Value.Model} could not be recognised, so the device was left out of the scan result. " +
                                                                $"SerialNo={deviceVariable.Value.SerialNo}, UUID={deviceVariable.Value.UUID}");
                                                            continue;
                                                        }

                                                        bool serverIpMatch = SnmpManager.IsServerIpInUrl(deviceVariable.Value.ServerUrl, SmartDockSDK.Server_IP);

                                                        bool IsNewDevice = false;

                                                        try
                                                        {
                                                            // IsNewDevice ends up true only when a dock with the
                                                            // same UUID is already listed. It is false when the
                                                            // list is null, has no match, or the lookup throws.
                                                            var docks = DocksService.Docks1?.content?.Where(dock => dock.bleMeshProfile.uuid == deviceVariable.Value.UUID.ToString())?.ToList();

                                                            if (docks == null || docks.Count == 0)
                                                            {
                                                                IsNewDevice = false;
                                                            }
                                                            else
                                                            {
                                                                IsNewDevice = true;
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            IsNewDevice = false;
                                                        }

                                                        // A device with a listed UUID whose server URL names
                                                        // this server is skipped unless it reports
                                                        // Unregistered.
                                                        if (IsNewDevice & serverIpMatch)
                                                        {
                                                            if (deviceVariable.Value.MQTTConnectionStatus != Dock_MQTTConnStatus.Unregistered)
                                                            {
                                                                continue;
                                                            }
                                                        }

                                                        // Counts accepted devices. The wording switches to
                                                        // the found count only once progress has reached
                                                        // 100.
                                                        RestfulAPI_SimDatabase.SimulationDatabase.ScanningDeviceCount++;

                                                        if (RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres >= 100)
                                                        {
                                                            RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Wording = LanguageManagerShared.Discovered + RestfulAPI_SimDatabase.SimulationDatabase.ScanningDeviceCount + LanguageManagerShared._devices;
                                                        }

                                                        discovereds[ipAddress] = new DiscoveredDevice
                                                        {
                                                            IPAddress = result.RemoteEndPoint.Address,
                                                            ModelName = deviceVariable.Value.Model,
                                                            Variable = deviceVariable.Value,
                                                        };

                                                        // Overwrites any name stored earlier for this
                                                        // address with the one from this reply.
                                                        SnmpManager.IP_And_CommunityString[ipAddress] = new OctetString(msg.Parameters.UserName.ToString());

                                                        if (custom_IP.IsIPv6Multicast & custom_IP.IPv6MulticastLimit > 0)
                                                        {
                                                            if (discovereds.Count >= custom_IP.IPv6MulticastLimit)
                                                            {
                                                                // Makes the loop exit at its next deadline check.
                                                                // The break stops handling the rest of this
                                                                // datagram.
                                                                deadline = DateTime.Now;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Device responded but its read-only OIDs (SN/Serial/UUID/...)
                                                        // could not be decoded, so no DeviceVariable was produced.
                                                        DiagnosticLog.Write(ipAddress, "Discover Skipped", "Unreadable SNMP Reply",
                                                            "The device answered but the required OIDs could not be read, so it was left out of the scan result.");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Warning($"Error processing SNMP response from {ipAddress}: {ex.Message}");
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (ObjectDisposedException)
                                {
                                    // Disposing the socket is what ends the loop.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning($"ReceiveAsync error: {ex.Message}");
                                }
                            }
                        });

                        var sendTasks = new List<Task>();
                        // Caps how many send tasks run at once. A slot is taken before each task
                        // is queued.
                        var semaphore = new SemaphoreSlim(SemaphoreCount);

                        try
                        {
                            IPAddress currentIp = null;

                            try
                            {
                                // Only plain IPv6 range scans start from IPv6Base. A malformed
                                // value makes Parse throw, and the exception leaves the method.
                                if (custom_IP.IsIPv6 && !custom_IP.IsIPv6Multicast && !custom_IP.IsIPv6DHCPv6Range)
                                {
                                    currentIp = IPAddress.Parse(custom_IP.IPv6Base);
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }

                            List<string> targetIpAddresses = new List<string>();

                            if (custom_IP.IsIPv6 && custom_IP.IsIPv6Multicast)
                            {
                                var multicastIface =
                                                NetworkInterface.GetAllNetworkInterfaces()
                                                    .FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);

                                if (multicastIface != null &&
                                    multicastIface.OperationalStatus == OperationalStatus.Up &&
                                    multicastIface.Supports(NetworkInterfaceComponent.IPv6))
                                {
                                    try
                                    {
                                        int scopeId = multicastIface.GetIPProperties()
                                                                    .GetIPv6Properties()
                                                                    .Index;

                                        // ff02::1 is the IPv6 all-nodes link-local group. The zone
                                        // index picks the interface it goes out on. If the
                                        // interface is down or the lookup fails, no target is
                                        // added, nothing is sent, and the scan ends after the
                                        // grace period.
                                        string multicastTarget = $"ff02::1%{scopeId}";
                                        targetIpAddresses.Add(multicastTarget);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            else if (custom_IP.IsIPv6 && custom_IP.IsIPv6DHCPv6Range)
                            {
                                byte[] prefixBytes = null;
                                try
                                {
                                    // The prefix must parse to an IPv6 address. A 4-byte IPv4
                                    // result makes the 16-byte Array.Copy throw.
                                    prefixBytes = IPAddress.Parse(custom_IP.IPv6Prefix).GetAddressBytes();
                                }
                                catch { }

                                if (prefixBytes != null)
                                {
                                    for (int hostID = custom_IP.IPv6HostID_Range_1; hostID <= custom_IP.IPv6HostID_Range_2; hostID++)
                                    {
                                        byte[] addrBytes = new byte[16];
                                        Array.Copy(prefixBytes, addrBytes, 16);

                                        long high = (long)hostID;
                                        // Adds the host ID to the prefix as a big-endian number
                                        // with carry. Prefix ::ff plus host 2 gives ::101. A carry
                                        // past the first byte is dropped.
                                        for (int b = 15; b >= 0 && high > 0; b--)
                                        {
                                            long sum = addrBytes[b] + (high & 0xFF);
                                            addrBytes[b] = (byte)(sum & 0xFF);
                                            high = (high >> 8) + (sum >> 8);
                                        }

                                        try
                                        {
                                            var ip = new IPAddress(addrBytes);
                                            if (targetScopeId >= 0 && ip.IsIPv6LinkLocal)
                                            {
                                                // Link-local targets get the scope of the target
                                                // interface so they are sent on it.
                                                ip.ScopeId = targetScopeId;
                                            }
                                            targetIpAddresses.Add(ip.ToString());
                                        }
                                        catch { }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < ipv6Count; i++)
                                {
                                    if (custom_IP.IsIPv6)
                                    {
                                        // In this branch currentIp was set from IPv6Base above, so
                                        // it is not null.
                                        targetIpAddresses.Add(currentIp.ToString());
                                        currentIp = GetNextIPAddress(currentIp, 1);
                                    }
                                    else
                                    {
                                        // A fourth octet above 255 yields a string that Parse
                                        // rejects in the send task. That failure is logged there
                                        // and the address is skipped.
                                        targetIpAddresses.Add($"{networkIdentifier}.{networkPrefix}.{subnet}.{hostIDStart + i}");
                                    }
                                }
                            }

                            foreach (var targetIpAddress in targetIpAddresses)
                            {
                                string ipAddress = targetIpAddress;

                                // The counters are static and shared across calls. With
                                // AllIPQuantity 200 and IP_Counter 25, progress becomes 12.
                                // Multicast scans leave progress unchanged.
                                Custom_IP.IP_Counter++;

                                if (!custom_IP.IsIPv6Multicast)
                                {
                                    RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres = (int)((float)Custom_IP.IP_Counter / (float)Custom_IP.AllIPQuantity * 100);
                                }

                                RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Wording = LanguageManagerShared.Scanning;

                                // Cancellation while waiting for a slot throws out of the method.
                                await semaphore.WaitAsync(cancellationToken);
                                sendTasks.Add(Task.Run(async () =>
                                {
                                    try
                                    {
                                        // The same request is sent twice, 10 ms apart, for every
                                        // entry in CommunityStrings, so one dropped datagram does
                                        // not hide a device. Port 161 is the standard SNMP agent
                                        // port.
                                        foreach (var communityString in CommunityStrings)
                                        {
                                            Discovery discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
                                            byte[] data = discovery.ToBytes();
                                            IPEndPoint target = new IPEndPoint(IPAddress.Parse(ipAddress), SNMPPort);
                                            await udp.SendAsync(data, data.Length, target);
                                            await Task.Delay(10, cancellationToken);
                                            await udp.SendAsync(data, data.Length, target);
                                            await Task.Delay(10, cancellationToken);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning($"SendAsync to {ipAddress} failed: {ex.Message}");
                                    }
                                    finally
                                    {
                                        // Released in finally so a failed send still frees its
                                        // slot.
                                        semaphore.Release();
                                    }
                                }, cancellationToken));
                            }

                            // Set once every send is queued, not when the sends have finished.
                            // This starts the 2-second grace period in the receive loop.
                            scanFinish1 = true;

                            await Task.WhenAll(sendTasks);
                            // Returns only after the receive loop has stopped on its deadline, on
                            // cancellation, or on socket disposal.
                            await receiveTask;
                        }
                        finally
                        {
                            semaphore?.Dispose();
                        }
                    }
                    finally
                    {
                        udp?.Dispose();
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

            return discovereds.Values.Where(d => d.IPAddress != null).ToArray();
        }

    }
}
