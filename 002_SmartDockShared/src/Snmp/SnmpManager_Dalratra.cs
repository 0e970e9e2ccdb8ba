using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using SmartDockShared.Models;
using SmartDockShared.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SmartDockShared.Snmp
{
    /// <summary>
    /// Finds docks by sending an SNMPv2 GET to every candidate address from one shared UDP socket,
    /// then reads each responder's full state and keeps only docks that can still be set up.
    /// </summary>
    public class SnmpManager_Dalratra : SnmpManager
    {
        /// <summary>
        /// Results are keyed by the replying IP address as a string, so each address appears at
        /// most once however many replies it sends.
        /// </summary>
        public override async Task<DiscoveredDevice[]> DiscoverDevicesAsync(CancellationToken cancellationToken, Custom_IP custom_IP, string pingCode)
        {

            Serilog.Log.Debug($"Start SNMP device discover");

            var discovereds = new ConcurrentDictionary<string, DiscoveredDevice>();
            var networkIdentifier = custom_IP.NetworkIdentifier;
            var networkPrefix = custom_IP.NetworkPrefix;
            var subnet = custom_IP.Subnet;
            var hostIDStart = custom_IP.HostID_Range_1;
            var hostIDEnd = custom_IP.HostID_Range_2;
            // For IPv4 the host range is inclusive; for example, hostIDStart = 10 and hostIDEnd = 20 gives 11
            // addresses. If hostIDEnd is below hostIDStart, count is zero or less and nothing is sent.
            int count = custom_IP.IsIPv6 ? custom_IP.IPv6Count : hostIDEnd - hostIDStart + 1;

            bool scanFinish1 = false;
            bool scanFinish2 = false;

            var family = custom_IP.IsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            // -1 means the interface index is unknown, so link-local replies are not filtered by
            // scope and generated link-local targets get no zone.
            int targetScopeId = -1;
            if (custom_IP.IsIPv6)
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);
                if (nic != null && nic.Supports(NetworkInterfaceComponent.IPv6))
                {
                    try { targetScopeId = nic.GetIPProperties().GetIPv6Properties().Index; }
                    catch { }
                }
            }

            try
            {
                // In IPv6 multicast mode with a non-link-local IPv6 server address, the socket
                // binds to that address so probes leave from it. Otherwise it uses an ephemeral
                // port on any address of the family.
                using var udp = (custom_IP.IsIPv6 && custom_IP.IsIPv6Multicast && SmartDockSDK.Server_IP != null && SmartDockSDK.Server_IP.AddressFamily == AddressFamily.InterNetworkV6 && !SmartDockSDK.Server_IP.IsIPv6LinkLocal)
                    ? new UdpClient(new IPEndPoint(SmartDockSDK.Server_IP, 0)) : new UdpClient(0, family);

                udp.MulticastLoopback = true;
                if (!custom_IP.IsIPv6)
                {
                    // A send to an IPv4 broadcast address inside the range fails unless broadcast
                    // is enabled.
                    udp.EnableBroadcast = true;
                }

                // This deadline is far enough away that it never ends the loop on its own. The
                // loop waits until the sender sets scanFinish1, then shortens it to a 2-second
                // grace period.
                var deadline1 = DateTime.Now.AddDays(100);

                var receiveTask = Task.Run(async () =>
                {
                    while (DateTime.Now < deadline1 && !cancellationToken.IsCancellationRequested)
                    {
                        // scanFinish1 is raised once, after every send has been queued. Sends may
                        // still be in flight. scanFinish2 marks that the grace period has started.
                        if (scanFinish1)
                        {
                            scanFinish1 = false;
                            deadline1 = DateTime.Now.AddSeconds(2);
                            scanFinish2 = true;
                            Serilog.Log.Warning("Scan finish timeout started.");
                        }

                        try
                        {
                            using var timeoutCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            // The 1-second receive timeout wakes the loop so it can recheck the
                            // deadline and flags even when no datagram arrives.
                            timeoutCTS.CancelAfter(TimeSpan.FromSeconds(1));

                            var result = await udp.ReceiveAsync(timeoutCTS.Token);

                            // Link-local replies whose zone belongs to another interface are
                            // dropped, so only docks on the chosen NIC are reported.
                            if (family == AddressFamily.InterNetworkV6 && targetScopeId != -1 && 
                                result.RemoteEndPoint.Address.IsIPv6LinkLocal && 
                                result.RemoteEndPoint.Address.ScopeId != targetScopeId)
                            {
                                continue;
                            }

                            var messages = MessageFactory.ParseMessages(result.Buffer, 0, result.Buffer.Length, new Lextm.SharpSnmpLib.Security.UserRegistry());
                            foreach (var message in messages)
                            {
                                if (message.Pdu().TypeCode != SnmpType.ResponsePdu)
                                    continue;

                                string ip = result.RemoteEndPoint.Address.ToString();
                                // Every probe is sent twice for each community string, so
                                // duplicate replies are normal. Once an address is kept, the rest
                                // of its datagram is skipped. Addresses that were filtered out are
                                // not stored, so they are read again on each reply.
                                if (discovereds.ContainsKey(ip)) break;

                                try
                                {
                                    // This read runs inside the receive loop. While it waits, no
                                    // other datagrams are read, and they queue in the socket.
                                    var variables = await SnmpManager.GetDeviceDataV3Async(ip, new OctetString("lwip"), GetDeviceDataV3Delay);
                                    var deviceVariable = TryParseDeviceVariable(variables, result.RemoteEndPoint.Address);
                                    if (deviceVariable != null)
                                    {
                                        // During the grace period, each readable dock keeps the
                                        // listener open for at least 2.5 s more. A dock read 1 s
                                        // before the deadline therefore extends it by 1.5 s.
                                        if (DateTime.Now.AddMilliseconds(2500) > deadline1 && scanFinish2)
                                        {
                                            deadline1 = DateTime.Now.AddMilliseconds(2500);
                                        }

                                        var DeviceModelTemp = DeviceModel.Unknown;

                                        try
                                        {
                                            // First throws when no enabled model has this real
                                            // name. That exception is the unsupported-model path.
                                            DeviceModelTemp = DeviceModelHelper.Enable_Model.First(m => DeviceModelHelper.Get_DeviceModelRealName(m) == deviceVariable.Value.Model);
                                        }
                                        catch
                                        {
                                            DiagnosticLog.Write(ip, "Discover Skipped", "Model Not Supported", $"Model={deviceVariable.Value.Model} is not in this APP's supported model list, so the device was left out of the scan result. SerialNo={deviceVariable.Value.SerialNo}, UUID={deviceVariable.Value.UUID}");
                                            continue;
                                        }

                                        // This guards the case where the list of enabled models
                                        // itself contains Unknown.
                                        if (DeviceModelTemp == DeviceModel.Unknown)
                                        {
                                            DiagnosticLog.Write(ip, "Discover Skipped", "Model Not Supported", $"Model={deviceVariable.Value.Model} could not be recognised, so the device was left out of the scan result. SerialNo={deviceVariable.Value.SerialNo}, UUID={deviceVariable.Value.UUID}");
                                            continue;
                                        }

                                        var IsProvisioned  = deviceVariable.Value.IsProvisioned;
                                        var IsUsingMyURL = SnmpManager.IsServerIpInUrl(deviceVariable.Value.ServerUrl, SmartDockSDK.Server_IP);


                                        // The parser forces this status to 0 when the dock reports
                                        // no clear-provision OID, so such docks never count as
                                        // connected.
                                        var IsMQTT_Connected = deviceVariable.Value.MQTTConnectionStatus == 1;

                                        //判斷PIN CODE
                                        PinStatusOfDock PinCodeStatus = PinStatusOfDock.NoPing;
                                        // The parser blanks a PIN that is missing or not exactly
                                        // 44 characters, so those docks also count as having no
                                        // PIN.
                                        if (string.IsNullOrWhiteSpace(deviceVariable.Value.PingCode))
                                        {
                                            PinCodeStatus = PinStatusOfDock.NoPing;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // A stored PIN that fails to decrypt counts as
                                                // NotMatch, not NoPing, so the dock is never kept.
                                                string decryptString = RestfulAPI_Server.Utils.AESCBCDecryptor.Decrypt2(deviceVariable.Value.PingCode);

                                                if (pingCode == decryptString)
                                                {
                                                    PinCodeStatus = PinStatusOfDock.SameAsDock;
                                                }
                                                else
                                                {
                                                    PinCodeStatus = PinStatusOfDock.NotMatch;
                                                }
                                            }
                                            catch
                                            {
                                                PinCodeStatus = PinStatusOfDock.NotMatch;
                                            }

                                        }

                                        //判斷是否有在REGISTERED_DOCKS
                                        bool IsInDatabase = false;
                                        try
                                        {
                                            if (RestfulAPI_Server.Web.Services.DocksService.Docks1 == null || RestfulAPI_Server.Web.Services.DocksService.Docks1?.content == null || (RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.Count == 0))
                                            {
                                                IsInDatabase = false;
                                            }
                                            else
                                            {
                                                // First throws when no registered dock has this
                                                // UUID, and the catch turns that into false. A match
                                                // yields true.
                                                if (RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.First(dock => dock?.bleMeshProfile?.uuid == deviceVariable.Value.UUID.ToString()) == null)
                                                {
                                                    IsInDatabase = false;
                                                }
                                                else
                                                {
                                                    IsInDatabase = true;
                                                }
                                            }                         
                    
                                        }
                                        catch
                                        {
                                            IsInDatabase = false;
                                        }

                                        // Unprovisioned docks are always kept, and provisioned
                                        // docks with a mismatched PIN never are. A provisioned
                                        // dock without a PIN is kept only if it is registered and
                                        // not both MQTT-connected and pointing at this server. A
                                        // dock whose PIN matches is kept unless it is connected,
                                        // registered and pointing here.
                                        bool discovered = false;

                                        if (IsProvisioned == false)
                                        {
                                            discovered = true;
                                        }
                                        else
                                        {
                                            if (PinCodeStatus == PinStatusOfDock.NoPing)
                                            {
                                                if (IsInDatabase == true)
                                                {
                                                    if (IsMQTT_Connected && IsUsingMyURL == true)
                                                    { discovered = false; }
                                                    else
                                                    { discovered = true; }
                                                }
                                                else
                                                { discovered = false; }
                                            }
                                            else if (PinCodeStatus == PinStatusOfDock.SameAsDock)
                                            {
                                                if (IsMQTT_Connected && IsInDatabase==true && IsUsingMyURL == true)
                                                { discovered = false; }
                                                else
                                                { discovered = true; }
                                            }
                                            else// pin is not match
                                            { discovered = false; }
                                        }

                                        if (discovered == true)
                                        {
                                            // Each address is counted once, because replies from
                                            // kept addresses are skipped above. The count is shown
                                            // only after progress has reached 100.
                                            RestfulAPI_SimDatabase.SimulationDatabase.ScanningDeviceCount++;

                                            if (RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres >= 100)
                                            {
                                                RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Wording = $"{LanguageManagerShared.Discovered}{RestfulAPI_SimDatabase.SimulationDatabase.ScanningDeviceCount.ToString()}{LanguageManagerShared._devices}";
                                            }

                                            // ModelName is the first varbind of the v2 reply,
                                            // which is the sysDescr value requested below. It is
                                            // an empty string when there is none.
                                            discovereds[ip] = new DiscoveredDevice
                                            {
                                                IPAddress = result.RemoteEndPoint.Address,
                                                ModelName = message.Pdu().Variables.FirstOrDefault()?.Data?.ToString() ?? "",
                                                Variable = deviceVariable.Value
                                            };
                                            // For a v2 message this user name is the community
                                            // string the dock answered to. It is stored so later
                                            // requests to this address reuse it.
                                            SnmpManager.IP_And_CommunityString[ip] = new OctetString(message.Parameters.UserName.ToString());


                                            // Setting the deadline to now ends the while loop at
                                            // its next check. Sends that are already queued still
                                            // go out.
                                            if (custom_IP.IsIPv6Multicast && custom_IP.IPv6MulticastLimit > 0 && discovereds.Count >= custom_IP.IPv6MulticastLimit) 
                                            {
                                                deadline1 = DateTime.Now; // Stop discovery immediately
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // Docks already connected over MQTT to this server's
                                            // URL are expected to be missing from the results, so
                                            // they are not logged.
                                            if (!(IsMQTT_Connected && IsUsingMyURL))
                                            {
                                                DiagnosticLog.Write(ip, "Discover Skipped", "Filtered Out", $"The device answered SNMP but was left out of the scan result. Pin={PinCodeStatus}, Provisioned={IsProvisioned}, DockMQTTConnected={IsMQTT_Connected}, ServerUrlPointsToThisAPP={IsUsingMyURL}, InDatabase={IsInDatabase}, StoredServerUrl={deviceVariable.Value.ServerUrl}. Pin=NotMatch means the PIN stored in the device is different from the PIN in the APP, so the APP refuses to touch it.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        DiagnosticLog.Write(ip, "Discover Skipped", "Unreadable SNMP Reply", "The device answered but the required OIDs could not be read, so it was left out of the scan result.");
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Warning($"Error processing SNMP response from {ip}: {ex.Message}");
                                }
                            }
                        }
                        catch (ObjectDisposedException) { break; }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning($"ReceiveAsync error: {ex.Message}");
                        }
                    }
                });

                var sendTasks = new List<Task>();

                // Limits how many send tasks run at once. The slot is taken before each task
                // starts and released in its finally block.
                using var semaphore = new SemaphoreSlim(SemaphoreCount);

                IPAddress? address = null;
                try
                {
                    if (custom_IP.IsIPv6 && !custom_IP.IsIPv6Multicast && !custom_IP.IsIPv6DHCPv6Range)
                    {
                        // An IPv6Base that will not parse throws out of the whole scan. Disposing
                        // the socket then ends the receive loop.
                        address = IPAddress.Parse(custom_IP.IPv6Base);
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                // Step: 把 IP 字符串 (靜態 IP, 多播, 或 DHCPv6 範圍全部列出)
                var allIpStrings = new List<string>();
                if (custom_IP.IsIPv6 && custom_IP.IsIPv6Multicast)
                {
                    var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);
                    if (nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        try
                        {
                            int ifIndex = nic.GetIPProperties().GetIPv6Properties().Index;
                            // The all-nodes link-local group with a zone index makes the probe
                            // leave through the chosen NIC. If the NIC is missing or down, the
                            // list stays empty and nothing is sent.
                            allIpStrings.Add($"ff02::1%{ifIndex}");
                        }
                        catch (Exception)
                        {
                            // 在虛擬機/IPv4-only 環境可能拿不到 index，硬塞會炸，直接跳過
                        }
                    }
                }
                else if (custom_IP.IsIPv6 && custom_IP.IsIPv6DHCPv6Range)
                {
                    byte[]? prefixBytes = null;
                    // An unparsable prefix leaves the list empty.
                    try { prefixBytes = IPAddress.Parse(custom_IP.IPv6Prefix).GetAddressBytes(); } catch { }

                    if (prefixBytes != null)
                    {
                        for (int hostID = custom_IP.IPv6HostID_Range_1; hostID <= custom_IP.IPv6HostID_Range_2; hostID++)
                        {
                            // The prefix must be an IPv6 address, because all 16 of its bytes form
                            // the base of each target.
                            byte[] fullIpBytes = new byte[16];
                            Array.Copy(prefixBytes, fullIpBytes, 16);

                            long hostValue = (long)hostID;
                            // This adds hostID to the 128-bit prefix, big-endian with carry. For
                            // example, a last byte of 0xff plus hostID 1 gives 0x00 and carries 1
                            // into the byte before it. A carry out of byte 0 is dropped.
                            for (int idx = 15; idx >= 0 && hostValue > 0; idx--)
                            {
                                long sum = fullIpBytes[idx] + (hostValue & 0xFF);
                                fullIpBytes[idx] = (byte)(sum & 0xFF);
                                hostValue = (hostValue >> 8) + (sum >> 8);
                            }

                            try
                            {
                                var targetIp = new IPAddress(fullIpBytes);
                                // A link-local target without a zone cannot be sent to a
                                // particular interface.
                                if (targetScopeId >= 0 && targetIp.IsIPv6LinkLocal)
                                {
                                    targetIp.ScopeId = targetScopeId;
                                }
                                allIpStrings.Add(targetIp.ToString());
                            }
                            catch { }
                        }
                    }
                }
                else 
                {
                    // IPv6 targets are IPv6Count consecutive addresses starting at IPv6Base. IPv4
                    // targets vary only the last octet, from hostIDStart upward.
                    for (int k = 0; k < count; k++)
                    {
                        if (custom_IP.IsIPv6)
                        {
                            allIpStrings.Add(address.ToString());
                            address = SnmpManager.GetNextIPAddress(address, 1); // +1 for next IPv6 address
                        }
                        else
                        {
                            allIpStrings.Add($"{networkIdentifier}.{networkPrefix}.{subnet}.{hostIDStart + k}");
                        }
                    }
                }

                foreach (var ipAddress in allIpStrings)
                {
                    // IP_Counter and AllIPQuantity belong to the type, not to this range, so
                    // progress spans every range of one scan. For example, 250 of 500 addresses
                    // gives 50. Multicast has a single target, so it leaves progress alone.
                    Custom_IP.IP_Counter++;

                    if (custom_IP.IsIPv6Multicast == false)
                        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres = (int)((float)Custom_IP.IP_Counter / (float)Custom_IP.AllIPQuantity * 100);

                    RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Wording = LanguageManagerShared.Scanning;
                    
                    // Cancellation here throws out of the method instead of ending the scan
                    // quietly.
                    await semaphore.WaitAsync(cancellationToken);

                    sendTasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // Each community string is sent twice, 10 ms apart, so one lost
                            // datagram does not hide a dock. The receiver ignores the extra
                            // replies.
                            foreach (var community in SnmpManager.CommunityStrings)
                            {
                                var req = new GetRequestMessage(
                                    Messenger.NextRequestId,
                                    VersionCode.V2,
                                    community,
                                    new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0")) });
                                var data = req.ToBytes();
                                // Port 161 is the standard SNMP agent port. Parse keeps any zone
                                // suffix on the address.
                                var target = new IPEndPoint(IPAddress.Parse(ipAddress), SNMPPort);
                                await udp.SendAsync(data, data.Length, target);
                                await Task.Delay(10, cancellationToken);
                                await udp.SendAsync(data, data.Length, target);
                                await Task.Delay(10, cancellationToken);
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning($"SendAsync to {ipAddress} failed: {ex.Message}");
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }, cancellationToken));

                }

                // Signals the receive loop to start its grace period as soon as all sends have
                // been queued.
                scanFinish1 = true;

                await Task.WhenAll(sendTasks);
                await receiveTask;
            }
            catch (Exception)
            {
                throw;
            }


            return discovereds.Values.Where(d => d.IPAddress != null).ToArray();
        }

        /// <summary>
        /// Walks the varbinds until EndOfMibView. A varbind that fails to parse is skipped and its
        /// field keeps its default. Null is returned only when the outer block throws.
        /// </summary>
        protected override DeviceVariable? TryParseDeviceVariable(Variable[] variables, IPAddress iPAddress)
        {
            try
            {
                var deviceVariable =  new DeviceVariable();
                deviceVariable.Has_ClearProvision_Endpoint = false;
                deviceVariable.Has_PingCode_Endpoint = false;

                foreach (var variable in variables)
                {
                    try
                    {
                        Serilog.Log.Debug($"Parse device data: {variable.Id}={variable.Data}");

                        if (variable.Data.TypeCode == SnmpType.EndOfMibView)
                        {
                            break;
                        }
                        else // Get the value you need
                        {
                            if (variable.Id == DeviceOID.UUID)
                            {
                                try
                                {
                                    // The UUID is read from the hex of the raw octets first, then
                                    // from the string form if that fails.
                                    deviceVariable.UUID = Guid.Parse(((OctetString)variable.Data).ToHexString());
                                }
                                catch (Exception)
                                {
                                    deviceVariable.UUID = Guid.Parse(variable.Data.ToString() ?? "");
                                }
                            }
                            else if (variable.Id == DeviceOID.Model)
                            {
                                deviceVariable.Model = variable.Data.ToString();
                            }
                            else if (variable.Id == DeviceOID.ProvisionStatus)
                            {
                                // ToBytes includes the BER tag and length, so Last is the low
                                // content byte. An integer 1 encodes as 02 01 01, which reads as
                                // provisioned.
                                deviceVariable.IsProvisioned = variable.Data.ToBytes().Last() == 1;
                            }
                            else if (variable.Id == DeviceOID.ConnectionStatus)
                            {
                                deviceVariable.NetworkConnectionStatus = variable.Data.ToBytes().Last();
                            }
                            else if (variable.Id == DeviceOID.MQTTStatus)
                            {
                                deviceVariable.MQTTConnectionStatus = variable.Data.ToBytes().Last();
                            }
                            else if (variable.Id == DeviceOID.IPAddress)
                            {
                                // The address comes from the reply's sender, not from the value of
                                // this varbind.
                                deviceVariable.IPAddress = iPAddress;
                            }

                            else if (variable.Id == DeviceOID.MCUMACAddress)
                            {
                                var mcuMacAddress = ((OctetString)variable.Data).ToHexString();
                                deviceVariable.MCUMACAddress = SnmpManager.FormatMACAddress(mcuMacAddress);
                            }

                            else if (variable.Id == DeviceOID.DeviceStatus)
                            {

                            }

                            else if (variable.Id == DeviceOID.ConnectionQuality)
                            {
                                deviceVariable.NetworkConnectionQuality = variable.Data.ToBytes().Last();
                            }

                            else if (variable.Id == DeviceOID.ServerUrl)
                            {
                                deviceVariable.ServerUrl = variable.Data.ToString();
                            }

                            else if (variable.Id == DeviceOID.SerialNo)
                            {
                                deviceVariable.SerialNo = variable.Data.ToString();
                            }
                            else if (variable.Id == DeviceOID.EthMACAddress)
                            {
                                var ethMacAddress = ((OctetString)variable.Data).ToHexString();
                                deviceVariable.EthMACAddress = SnmpManager.FormatMACAddress(ethMacAddress);
                            }

                            else if (variable.Id == DeviceOID.ClearProvisionFlag)
                            {
                                deviceVariable.ClearProvisionFlag = variable.Data.ToBytes().Last();
                                deviceVariable.Has_ClearProvision_Endpoint = true;
                            }
                            else if (variable.Id == DeviceOID.PinCode)
                            {
                                // Trailing NULs are stripped first. Only a value of exactly 44
                                // characters is kept.
                                deviceVariable.PingCode = variable.Data.ToString().TrimEnd('\0');

                                if (deviceVariable.PingCode.Length != 44)
                                {
                                    deviceVariable.PingCode = "";
                                }

                                deviceVariable.Has_PingCode_Endpoint = true;
                            }

                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // When the dock reports no clear-provision OID, its MQTT status is ignored.
                if (!deviceVariable.Has_ClearProvision_Endpoint)
                {
                    deviceVariable.MQTTConnectionStatus = 0;
                }

                return deviceVariable;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
