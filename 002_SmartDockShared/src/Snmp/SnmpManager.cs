using SmartDockShared.Models;
using SmartDockShared.Utils;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using RestfulAPI_SimDatabase;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Serilog;
using ZallaTia.Models;

namespace SmartDockShared.Snmp
{
    public class SnmpManager
    {
        protected static OctetString CommunityString = new OctetString(DeviceModelHelper.BrandName ?? "");

        /// <summary>
        /// Discovery sends one request set per entry in this list.
        /// </summary>
        public static List<OctetString> CommunityStrings = new();

        /// <summary>
        /// Filled during discovery and keyed by address text. Clear_IP_And_CommunityString resets
        /// it.
        /// </summary>
        public static Dictionary<string, OctetString> IP_And_CommunityString = new();
        protected const int SNMPPort = 161;

        /// <summary>
        /// The shared providers and user are used only by the Set methods. The Get methods build
        /// new providers from Auth_Password and Priv_Password.
        /// </summary>
        private static readonly IAuthenticationProvider _sharedAuth =
    new SHA1AuthenticationProvider(new OctetString("<SNMP_PASSWORD>"));

        private static readonly IPrivacyProvider _sharedPriv =
            new AESPrivacyProvider(new OctetString("<SNMP_PASSWORD>"), _sharedAuth);

        private static readonly OctetString _sharedUser =
            new OctetString("lwip");

        protected const int GetDeviceDataV3Delay = 2000;

        public const string Auth_Password = "<SNMP_PASSWORD>";

        public const string Priv_Password = "<SNMP_PASSWORD>";

        public static int SNMPScanTimeout = 2000;

        /// <summary>
        /// This is the number of send tasks allowed to run at once during discovery.
        /// </summary>
        protected int SemaphoreCount = 1;

        public SnmpManager()
        {
        }

        public static void Clear_IP_And_CommunityString()
        {
            // This replaces the dictionary rather than clearing it. Code that holds the old
            // reference keeps the old entries.
            IP_And_CommunityString = new Dictionary<string, OctetString>();
        }

        /// <summary>
        /// Check serverUrl includes serverIp or not.
        /// </summary>
        public static bool IsServerIpInUrl(string serverUrl, IPAddress serverIp)
        {
            if (string.IsNullOrEmpty(serverUrl) || serverIp == null)
                return false;

            // URLs do not carry the %index scope suffix, so it is removed before matching. For
            // example, fe80::1%12 becomes fe80::1.
            string ipWithoutScopeId = serverIp.ToString();
            if (ipWithoutScopeId.Contains("%"))
                ipWithoutScopeId = ipWithoutScopeId.Substring(0, ipWithoutScopeId.IndexOf('%'));

            return serverUrl.Contains(ipWithoutScopeId);
        }

        public virtual async Task<DiscoveredDevice[]> DiscoverDevicesAsync(CancellationToken cancellationToken, Custom_IP custom_IP,string pingCode)
        {
            Log.Debug("Start SNMP device discover");
            var discovereds = new ConcurrentDictionary<string, DiscoveredDevice>();
            var NetworkIdentifier = custom_IP.NetworkIdentifier;
            int NetworkPrefix = custom_IP.NetworkPrefix;
            int Subnet = custom_IP.Subnet;
            int HostID_Range_1 = custom_IP.HostID_Range_1;
            int HostID_Range_2 = custom_IP.HostID_Range_2;
            // IPv4 host IDs are inclusive. For example, 10..20 gives 11 addresses. IPv6 range mode
            // uses IPv6Count instead.
            int count = custom_IP.IsIPv6 ? custom_IP.IPv6Count : (HostID_Range_2 - HostID_Range_1 + 1);
            bool scanFinish1 = false, scanFinish2 = false;

            AddressFamily family = custom_IP.IsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            // -1 means no interface index is known. The link-local reply filter and the ScopeId
            // assignment below are then skipped.
            int targetScopeId = -1;
            if (custom_IP.IsIPv6)
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);
                if (nic != null && nic.Supports(NetworkInterfaceComponent.IPv6))
                {
                    try { targetScopeId = nic.GetIPProperties().GetIPv6Properties().Index; }
                    catch { }
                }
            }

            try
            {
                // In multicast mode with a global (non-link-local) IPv6 server address, the socket
                // is bound to that address. Queries then leave from it and only replies to it are
                // received. Otherwise an ephemeral port of the chosen family is used.
                UdpClient udp = (custom_IP.IsIPv6 && custom_IP.IsIPv6Multicast
                    && SmartDockSDK.Server_IP != null
                    && SmartDockSDK.Server_IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    && !SmartDockSDK.Server_IP.IsIPv6LinkLocal)
                    ? new UdpClient(new IPEndPoint(SmartDockSDK.Server_IP, 0))
                    : new UdpClient(0, family);
                using (udp)
                {
                    udp.MulticastLoopback = true;
                    // IPv6 has no broadcast, so the option is set only for IPv4.
                    if (!custom_IP.IsIPv6) udp.EnableBroadcast = true;

                    // The deadline starts far in the future, so the loop keeps receiving for as
                    // long as sending takes. Once sending is done, scanFinish1 shrinks it to a
                    // 2-second tail.
                    DateTime deadline = DateTime.Now.AddDays(100);

                    // The receive loop runs alongside the send phase so that replies arriving
                    // mid-scan are not lost. It stops when the deadline passes or the token is
                    // cancelled. The deadline, scanFinish1 and scanFinish2 are shared with the
                    // sending code below.
                    var receiveTask = Task.Run(async () =>
                    {
                        while (DateTime.Now < deadline && !cancellationToken. IsCancellationRequested)
                        {
                            // This handoff happens once. The sender's flag is consumed, the 2 s
                            // tail starts, and scanFinish2 then allows the tail to be extended for
                            // devices still being read.
                            if (scanFinish1)
                            {
                                scanFinish1 = false;
                                deadline = DateTime.Now.AddSeconds(2);
                                scanFinish2 = true;
                                Log.Warning("Scan finish timeout started.");
                            }

                            try
                            {
                                // Each receive waits at most 1 s, so the deadline and scanFinish1
                                // are rechecked at least once a second even when nothing arrives.
                                // A slice that times out ends in the general catch below, is
                                // logged, and the loop continues.
                                using var ctsDiscover = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                ctsDiscover.CancelAfter(TimeSpan.FromSeconds(1));

                                var receiveResult = await udp.ReceiveAsync(ctsDiscover.Token);

                                // When the chosen interface's index is known, link-local replies
                                // from any other interface are dropped. For example, fe80::1%7 is
                                // dropped when the index is 3.
                                if (family == AddressFamily.InterNetworkV6 && targetScopeId != -1
                                     && receiveResult.RemoteEndPoint.Address.IsIPv6LinkLocal
                                     && receiveResult.RemoteEndPoint.Address.ScopeId != targetScopeId)
                                    continue;

                                // 使用 MessageFactory 解析收到的 SNMP 消息（同步，不会挂起）
                                var messages = MessageFactory.ParseMessages(receiveResult.Buffer, 0, receiveResult.Buffer.Length, new UserRegistry());
                                foreach (var message in messages)
                                {
                                    if (message.Pdu().TypeCode == SnmpType.ResponsePdu)
                                    {
                                        string remoteIp = receiveResult.RemoteEndPoint.Address.ToString();
                                        // Only addresses already stored are skipped. The break
                                        // drops the rest of this datagram. A device that was
                                        // skipped or unreadable is queried again on its next
                                        // reply.
                                        if (discovereds.ContainsKey(remoteIp)) break;

                                        try
                                        {
                                            // This SNMPv3 read blocks the receive loop. It waits
                                            // up to GetDeviceDataV3Delay (2000 ms) for the
                                            // discovery report and again for the bulk response,
                                            // and other replies wait in the socket buffer
                                            // meanwhile.
                                            var variables = await GetDeviceDataV3Async(remoteIp, new OctetString("lwip"), GetDeviceDataV3Delay);
                                            var verifiedDevice = TryParseDeviceVariable(variables, receiveResult.RemoteEndPoint.Address);
                                            if (verifiedDevice is not null)
                                            {
                                                // 正常设备：如果 scan 快要结束，延长 deadline
                                                if (DateTime.Now.AddMilliseconds(GetDeviceDataV3Delay + 500) > deadline && scanFinish2)
                                                {
                                                    deadline = DateTime.Now.AddMilliseconds((GetDeviceDataV3Delay + 500));
                                                }

                                                DeviceModel deviceModel = DeviceModel.Unknown;
                                                try
                                                {
                                                    // First throws when no enabled model has this real
                                                    // name. The catch treats that as unsupported and
                                                    // moves on to the next message.
                                                    deviceModel = DeviceModelHelper.Enable_Model
                                                        .First(m => DeviceModelHelper.Get_DeviceModelRealName(m) == verifiedDevice.Value.Model);
                                                }
                                                catch
                                                {
                                                    DiagnosticLog.Write(remoteIp, "Discover Skipped", "Model Not Supported", $"Model={verifiedDevice.Value.Model} is not in this APP's supported model list, so the device was left out of the scan result. SerialNo={verifiedDevice.Value.SerialNo}, UUID={verifiedDevice.Value.UUID}");
                                                    continue;
                                                }

                                                // A match that resolves to Unknown is rejected as
                                                // well.
                                                if (deviceModel == DeviceModel.Unknown)
                                                {
                                                    DiagnosticLog.Write(remoteIp, "Discover Skipped", "Model Not Supported", $"Model={verifiedDevice.Value.Model} could not be recognised, so the device was left out of the scan result. SerialNo={verifiedDevice.Value.SerialNo}, UUID={verifiedDevice.Value.UUID}");
                                                    continue;
                                                }

                                                // 使用本地静态方法判断 IP 是否在 URL 中
                                                bool isInUrl = IsServerIpInUrl(verifiedDevice.Value.ServerUrl, SmartDockSDK.Server_IP);
                                                bool hasProv = false;
                                                try   // 防空防异常
                                                {
                                                    // hasProv is true when any cached dock has the same
                                                    // BLE mesh UUID. The UUID is compared as
                                                    // Guid.ToString() text, which is lowercase with
                                                    // hyphens, and the comparison is case-sensitive. A
                                                    // missing list, or a dock with no profile (which
                                                    // throws), counts as not provisioned.
                                                    var docks = RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?
                                                        .Where(dock => dock.bleMeshProfile.uuid == verifiedDevice.Value.UUID.ToString())
                                                        .ToList();
                                                    if (docks == null || docks.Count == 0)   // 显式判断空或0
                                                    {
                                                        hasProv = false;
                                                    }
                                                    else
                                                    {
                                                        hasProv = true;
                                                    }
                                                }
                                                catch
                                                {
                                                    hasProv = false;
                                                }

                                                // 只有在已调通 & MQTT 已连接 的情况下才过滤
                                                if (isInUrl && hasProv && verifiedDevice.Value.MQTTConnectionStatus != 0)
                                                {
                                                    // 设备已经存在且正常 → 从列表中移除
                                                    continue;
                                                }

                                                // 设备正常，继续保留
                                                SimulationDatabase.ScanningDeviceCount++;
                                                // Progress reaches 100 only when the last IPv4 or
                                                // range target is counted. From then on, the wording
                                                // shows the running device count.
                                                if (SimulationDatabase.Scanning_Progres >= 100)
                                                {
                                                    SimulationDatabase.Scanning_Wording = LanguageManagerShared.Discovered + SimulationDatabase.ScanningDeviceCount.ToString() + LanguageManagerShared._devices;
                                                }

                                                // Entries are keyed by the reply's address text,
                                                // including any %scope suffix. ModelName is taken
                                                // from the first varbind of the v1 reply, not from
                                                // the v3 data.
                                                discovereds[remoteIp] = new DiscoveredDevice
                                                {
                                                    IPAddress = receiveResult.RemoteEndPoint.Address,
                                                    ModelName = message.Pdu().Variables.FirstOrDefault()?.Data?.ToString() ?? "",
                                                    Variable = verifiedDevice.Value
                                                };

                                                // Save per-device community so later Set uses the correct one.
                                                IP_And_CommunityString[remoteIp] = new OctetString(message.Parameters.UserName.ToString());

                                                // A limit of 0 or less means no limit. Reaching the
                                                // limit sets the deadline to now, so the loop ends
                                                // after this datagram.
                                                if (custom_IP.IsIPv6Multicast && custom_IP.IPv6MulticastLimit > 0
                                                    && discovereds.Count >= custom_IP.IPv6MulticastLimit)
                                                {
                                                    deadline = DateTime.Now;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                DiagnosticLog.Write(remoteIp, "Discover Skipped", "Unreadable SNMP Reply", "The device answered but the required OIDs could not be read, so it was left out of the scan result.");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Warning($"Error processing SNMP response from {remoteIp}: {ex.Message}");
                                        }
                                    }
                                }
                            }
                            catch (ObjectDisposedException) { break; }
                            catch (Exception ex) { Log.Warning($"ReceiveAsync error: {ex.Message}"); }
                        }
                    });

                    var sendTasks = new List<Task>();
                    // With SemaphoreCount = 1, targets are sent one at a time. Each target takes
                    // at least about 20 ms per community, because two copies are sent 10 ms apart.
                    SemaphoreSlim semaphore = new SemaphoreSlim(SemaphoreCount);
                    try
                    {
                        // --- 准备要发送的目标地址列表 ---
                        IPAddress IP_base = null;
                        try
                        {
                            // IPv6Base is needed only for plain IPv6 range mode. A parse failure
                            // leaves the method.
                            if (custom_IP.IsIPv6 && !custom_IP.IsIPv6Multicast && !custom_IP.IsIPv6DHCPv6Range)
                            {
                                IP_base = IPAddress.Parse(custom_IP.IPv6Base);
                            }
                        }
                        catch (Exception) { throw; }

                        var targetIPs = new List<string>();
                        // Multicast sends to the link-local all-nodes group ff02::1 with the
                        // interface index attached. If the interface is missing, down, or has no
                        // IPv6, the target list stays empty and nothing is sent.
                        if (custom_IP.IsIPv6 && custom_IP.IsIPv6Multicast)
                        {
                            // 获取当前选择的 NIC 的 ScopeId
                            System.Net.NetworkInformation.NetworkInterface targetNic =
                                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                                    .FirstOrDefault(n => n.Id == SmartDockSDK.TargetNICId);

                            if (targetNic != null &&
                                targetNic.OperationalStatus == OperationalStatus.Up &&
                                targetNic.Supports(NetworkInterfaceComponent.IPv6))
                            {
                                try
                                {
                                    int scopeId = targetNic.GetIPProperties().GetIPv6Properties().Index;
                                    targetIPs.Add($"ff02::1%{scopeId}");
                                }
                                catch (Exception) { /* 降级处理 */ }
                            }
                        }
                        else if (custom_IP.IsIPv6 && custom_IP.IsIPv6DHCPv6Range)
                        {
                            // IPv6 遍历 IPv6Prefix 的最后几段（16进制范围）
                            byte[] prefixBytes = null;
                            try
                            {
                                prefixBytes = System.Net.IPAddress.Parse(custom_IP.IPv6Prefix).GetAddressBytes();
                            }
                            catch { }

                            if (prefixBytes != null)
                            {
                                // Both ends of the host ID range are included.
                                for (int hostId = custom_IP.IPv6HostID_Range_1; hostId <= custom_IP.IPv6HostID_Range_2; hostId++)
                                {
                                    byte[] addrBytes = new byte[16];
                                    // The prefix must parse to an IPv6 address. A 4-byte IPv4
                                    // address makes this 16-byte copy throw.
                                    Array.Copy(prefixBytes, addrBytes, 16);

                                    // 把 hostId 加到地址末尾（按字节进位）
                                    long hostValue = hostId;
                                    // Adds hostId to the prefix from the last byte upward, with
                                    // carry. For example, last byte 0xff plus hostId 2 gives 0x01
                                    // and carries 1 into the byte before it. A carry past the
                                    // first byte is dropped, and hostId 0 yields the prefix
                                    // itself.
                                    for (int j = 15; j >= 0 && hostValue > 0; j--)
                                    {
                                        long add = addrBytes[j] + (hostValue & 0xFF);
                                        addrBytes[j] = (byte)(add & 0xFF);
                                        hostValue = (hostValue >> 8) + (add >> 8);
                                    }

                                    try
                                    {
                                        var ipv6 = new System.Net.IPAddress(addrBytes);

                                        // 1. 如果是链路本地地址 (WiFi，fe80::)
                                        // 必须绑定指定的 ScopeId，否则 Windows 无法跨接口/跨虚拟交换机路由
                                        if (targetScopeId >= 0 && ipv6.IsIPv6LinkLocal)
                                        {
                                            ipv6.ScopeId = targetScopeId;
                                        }

                                        targetIPs.Add(ipv6.ToString());
                                    }
                                    catch { }
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < count; i++)
                            {
                                if (custom_IP.IsIPv6)
                                {
                                    targetIPs.Add(IP_base.ToString());
                                    // Steps the address by one with carry, keeping the ScopeId.
                                    IP_base = GetNextIPAddress(IP_base, 1);
                                }
                                else
                                {
                                    // Host IDs are not checked against 255 here.
                                    targetIPs.Add($"{NetworkIdentifier}.{NetworkPrefix}.{Subnet}.{HostID_Range_1 + i}");
                                }
                            }
                        }
                        // --- 发送阶段 ---
                        foreach (var ipAddress in targetIPs)
                        {
                            // IP_Counter is static and is not reset in this method, so progress
                            // spans all ranges counted in AllIPQuantity. For example, 50 of 200
                            // gives 25. Multicast has a single target, so it leaves progress
                            // alone.
                            SmartDockShared.Models.Custom_IP.IP_Counter++;
                            if (!custom_IP.IsIPv6Multicast)
                            {
                                SimulationDatabase.Scanning_Progres = (int)((float)SmartDockShared.Models.Custom_IP.IP_Counter / (float)SmartDockShared.Models.Custom_IP.AllIPQuantity * 100);
                            }
                
                            SimulationDatabase.Scanning_Wording = LanguageManagerShared.Scanning;
                            // If the token is cancelled while waiting, OperationCanceledException
                            // leaves the method.
                            await semaphore.WaitAsync(cancellationToken);
                            sendTasks.Add(Task.Run(async () =>
                            {
                                try
                                {
                                    // Every community gets its own v1 GET of sysDescr. Each
                                    // request is sent twice to allow for UDP loss, and only the
                                    // reply's arrival matters. An empty CommunityStrings list
                                    // sends nothing, so the scan only waits out its tail.
                                    foreach (var community in CommunityStrings)
                                    {
                                        var reqMsg = new GetRequestMessage(
                                            Messenger.NextRequestId,
                                            VersionCode.V1,
                                            community,
                                            new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0"), null) });

                                        byte[] msg = reqMsg.ToBytes();

                                        // 因为 targetIPs 里现在自带了 %ScopeID，直接 Parse 即可
                                        var target = new IPEndPoint(IPAddress.Parse(ipAddress), SNMPPort);

                                        await udp.SendAsync(msg, msg.Length, target);
                                        await Task.Delay(10, cancellationToken);
                                        await udp.SendAsync(msg, msg.Length, target);
                                        await Task.Delay(10, cancellationToken);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning($"SendAsync to {ipAddress} failed: {ex.Message}");
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            }, cancellationToken));
                        }

                        // This is set once all send tasks are queued, not finished. The receive
                        // loop notices it within about a second.
                        scanFinish1 = true;

                        // The send tasks are awaited first and then the receiver, which ends on
                        // its deadline or on cancellation.
                        await Task.WhenAll(sendTasks);   // 等待所有发送任务真正完成
                        await receiveTask;
                    }
                    finally
                    {
                        semaphore?.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Entries without an address are left out of the result.
            return discovereds.Values.Where(d => d.IPAddress != null).ToArray();
        }

        /// <summary>
        /// Set target ip's data in snmpv3.
        /// </summary>
        public static async Task SetDeviceData_TestAsync(IPAddress address, ObjectIdentifier oid, ISnmpData data, int timeoutMillis = 3000)
        {
            SetDeviceDataV3Async(address, oid, data, timeoutMillis); // 你调用了但没 await
        }

        public static async Task<bool> SetDeviceDataAsync(IPAddress address, ObjectIdentifier oid, ISnmpData data, int timeoutMillis = 3000)
        {
            return await SetDeviceDataV3Async(address, oid, data, timeoutMillis);
        }

        /// <summary>
        /// At most one walk runs, bounded by timeoutMillis. On timeout the wait is cancelled and
        /// throws. An empty CommunityStrings list returns an empty array without sending anything.
        /// </summary>
        internal static async Task<Variable[]> GetDeviceDataAsync(IPAddress address, int timeoutMillis = 3000)
        {
            IList<Variable> result = new List<Variable>();
            foreach (var community in CommunityStrings)
            {
                await Messenger.BulkWalkAsync(
                    VersionCode.V1,
                    new IPEndPoint(address, SNMPPort),
                    community,
                    OctetString.Empty,
                    DeviceOID.Vendor,
                    result,
                    100,
                    WalkMode.Default,
                    null,
                    null
                    ).WaitAsync(new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMillis)).Token);
                break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Throws on timeout, and expects at least one varbind in the response.
        /// </summary>
        public static async Task<string> DiscoverV3Async(string ip, OctetString userName, int interval)
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ip), SNMPPort);
            var report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(interval, endpoint);


            var auth = new SHA1AuthenticationProvider(new OctetString(Auth_Password));
            var privacy = new AESPrivacyProvider(new OctetString(Priv_Password), auth);
            var vList = new List<Variable>();

            vList.Add(new Variable(DeviceOID.DISCOVER_OID, null));
            var response = new GetRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                userName,    // Username
                vList,   // get 单个值
                privacy,                       // Privacy plugin (AES encryption)
                Messenger.MaxMessageSize,
                report
            ).GetResponse(SnmpManager.GetDeviceDataV3Delay, endpoint);
            return response.Pdu().Variables[0].Data.ToString();
        }

        /// <summary>
        /// Sends one GetBulk of up to 30 varbinds from the vendor root, with no further paging. The
        /// list is cut at the first OID whose text does not start with the root's text. Both
        /// network waits are blocking calls, so the task completes only after them.
        /// </summary>
        public static async Task<Variable[]> GetDeviceDataV3Async(string ip, OctetString username, int interval)
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ip), SNMPPort);
            // The SNMPv3 discovery report supplies the engine ID, boots and time. The
            // authenticated request below cannot be built without them.
            var report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(interval, endpoint);


            var auth = new SHA1AuthenticationProvider(new OctetString(Auth_Password));
            var privacy = new AESPrivacyProvider(new OctetString(Priv_Password), auth);
            var rootOid = DeviceOID.Vendor; // 例如 1.3.6.1.4.1.44850
            var curOid = rootOid;           // GetBulk 使用的游标OID
            var results = new List<Variable>();


            var vList = new List<Variable>();
            vList.Add(new Variable(curOid, null));

            var response = new GetBulkRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                username,    // Username
                0,           // non-repeaters
                30,          // max-repetitions
                vList,
                privacy,                       // Privacy plugin (AES encryption)
                Messenger.MaxMessageSize,
                report
            ).GetResponse(SnmpManager.GetDeviceDataV3Delay, endpoint);
            var response1 = response.Pdu();
            foreach (var v in response1.Variables)
            {
                // 超出 rootOid 范围 → 就结束
                if (!v.Id.ToString().StartsWith(rootOid.ToString()))
                    break;

                results.Add(v);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Returns null on any failure or when there is no varbind. Trailing NUL characters are
        /// trimmed from the text.
        /// </summary>
        public static async Task<string> GetDeviceStringDataV3Async(IPAddress address, ObjectIdentifier oid,int timeoutMillis = 3000)
        {
            try
            {
                IPEndPoint endpoint = new IPEndPoint(address, SNMPPort);
                OctetString username = new OctetString("lwip");
                var auth = new SHA1AuthenticationProvider(new OctetString(Auth_Password));
                IPrivacyProvider privacy = new AESPrivacyProvider(new OctetString(Priv_Password), auth);
                var report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(timeoutMillis, endpoint);

                var request = new GetRequestMessage(
                    VersionCode.V3,
                    Messenger.NextMessageId,
                    Messenger.NextRequestId,
                    username,    // Username
                    new List<Variable> { new Variable(oid, null) },   // get 单个值
                    privacy,                       // Privacy plugin (AES encryption)
                    Messenger.MaxMessageSize,
                    report
                );

                var response = request.GetResponse(timeoutMillis, endpoint);
                var pdu = response.Pdu();
                var variable = pdu.Variables.FirstOrDefault();
                if (variable == null)
                    return null;
                return variable.Data.ToString().TrimEnd('\0');
            }
            catch (Exception ex)
            {
                Console.WriteLine("SNMP v3 Get 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// snmpv3 set method
        /// </summary>
        /// <param name="address">ipaddress</param>
        /// <param name="oid">snmpv3 oid</param>
        /// <param name="data">data which is set value</param>
        /// <param name="timeoutMillis">timeout</param>
        /// <returns></returns>
        public static async Task<bool> SetDeviceDataV3Async(IPAddress address, ObjectIdentifier oid, ISnmpData data, int timeoutMillis = 3000)
        {
            // GetResponse blocks, so the whole exchange runs on the thread pool. This method never
            // throws. It returns false on an error or when the error status is non-zero.
            return await Task.Run(() =>    // 整个过程推入线程池
            {
                try
                {
                    OctetString username = _sharedUser;               // username
                    IPEndPoint endpoint = new IPEndPoint(address, SNMPPort);
                    var report = Messenger.GetNextDiscovery(SnmpType.SetRequestPdu).GetResponse(timeoutMillis, endpoint);

                    // Privacy = Encryption (AES)
                    IPrivacyProvider privacy = _sharedPriv;

                    var request = new SetRequestMessage(
                        VersionCode.V3,
                        Messenger.NextMessageId,
                        Messenger.NextRequestId,
                        username,    // Username
                        new List<Variable> { new Variable(oid, data) },   // set 单个值
                        privacy,                       // Privacy plugin (AES encryption)
                        Messenger.MaxMessageSize,
                        report                         // Report message for SNMPv3 handshake
                    );

                    var response = request.GetResponse(timeoutMillis, endpoint);
                    var pdu = response.Pdu();
                    return pdu.ErrorStatus.ToInt32() == 0;
                }
                catch (Exception ex)
                {
                    Log.Warning("SNMP Set V3 Error: " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Unlike SetDeviceDataV3Async, this throws on timeout or failure. The discovery step also
        /// blocks the caller before the Task.Run.
        /// </summary>
        public static async Task<bool> SetDeviceDataV32Async(IPAddress address, ObjectIdentifier oid, ISnmpData data, int timeoutMillis = 3000)
        {
            OctetString username = _sharedUser;
            IPEndPoint endpoint = new IPEndPoint(address, SNMPPort);
            var report = Messenger.GetNextDiscovery(SnmpType.SetRequestPdu)
                                  .GetResponse(timeoutMillis, endpoint);
            var privacy = _sharedPriv;

            var request = new SetRequestMessage(
                VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                username,                        // Username
                new List<Variable> { new Variable(oid, data) },
                privacy,                         // Privacy plugin (AES)
                Messenger.MaxMessageSize,
                report                           // report from Discovery
            );
            if((await Task.Run(() => request.GetResponse(timeoutMillis, endpoint)).ConfigureAwait(false)).Pdu().ErrorStatus.ToInt32() == 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns null only if something fails outside the per-variable handling. A failure on a
        /// single varbind skips that value and keeps the rest. EndOfMibView stops the scan of the
        /// list.
        /// </summary>
        protected virtual DeviceVariable? TryParseDeviceVariable(Variable[] variables, IPAddress iPAddress)
        {
            try
            {
                DeviceVariable deviceVariable = new();
                deviceVariable.Has_ClearProvision_Endpoint = false;
                foreach (var variable in variables)
                {
                    try
                    {
                        Log.Debug($"Parse device data: {variable.Id}={variable.Data}");
                        if (variable.Data.TypeCode == SnmpType.EndOfMibView)
                        {
                            break;
                        }

                        if (variable.Id == DeviceOID.UUID)
                        { try { deviceVariable.UUID = Guid.Parse(((OctetString)variable.Data).ToHexString()); } catch (Exception e) { deviceVariable.UUID = Guid.Parse(variable.Data.ToString()); } }
                        else if (variable.Id == DeviceOID.Model)
                            deviceVariable.Model = variable.Data.ToString();
                        else if (variable.Id == DeviceOID.ProvisionStatus)
                            deviceVariable.IsProvisioned = variable.Data.ToBytes().Last() == 1;
                        else if (variable.Id == DeviceOID.ConnectionStatus)
                            deviceVariable.NetworkConnectionStatus = variable.Data.ToBytes().Last();
                        else if (variable.Id == DeviceOID.MQTTStatus)
                            deviceVariable.MQTTConnectionStatus = variable.Data.ToBytes().Last();
                        else if (variable.Id == DeviceOID.IPAddress)
                            deviceVariable.IPAddress = iPAddress;
                        else if (variable.Id == DeviceOID.MCUMACAddress)
                        {
                            string mac = ((OctetString)variable.Data).ToHexString();
                            // 加冒号
                            deviceVariable.MCUMACAddress = FormatMACAddress(mac);
                        }
                        else if (variable.Id == DeviceOID.DeviceStatus)
                        { }
                        else if (variable.Id == DeviceOID.ConnectionQuality)
                            deviceVariable.NetworkConnectionQuality = variable.Data.ToBytes().Last();
                        else if (variable.Id == DeviceOID.ServerUrl)
                            deviceVariable.ServerUrl = variable.Data.ToString();
                        else if (variable.Id == DeviceOID.SerialNo)
                            deviceVariable.SerialNo = variable.Data.ToString();
                        else if (variable.Id == DeviceOID.EthMACAddress)
                        {
                            string mac1 = ((OctetString)variable.Data).ToHexString();
                            deviceVariable.EthMACAddress = FormatMACAddress(mac1);
                        }
                        else if (variable.Id == DeviceOID.ClearProvisionFlag)
                        {
                            deviceVariable.ClearProvisionFlag = variable.Data.ToBytes().Last();
                            deviceVariable.Has_ClearProvision_Endpoint = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // ignored
                    }
                }

                // Devices without the ClearProvisionFlag OID get MQTT status 0, so the
                // already-provisioned filter never drops them.
                if(!deviceVariable.Has_ClearProvision_Endpoint)
                {
                    deviceVariable.MQTTConnectionStatus = 0;
                }
                return deviceVariable;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns 12 hex digits into uppercase colon form. For example, "a1b2c3d4e5f6" becomes
        /// "A1:B2:C3:D4:E5:F6". Input of any other length is returned unchanged.
        /// </summary>
        protected static string FormatMACAddress(string mac)
        {
            if (mac.Length != 12) return mac;
            mac = mac.ToUpper();
            for (int i = 2; i < mac.Length; i += 3)
                mac = mac.Insert(i, ":");
            return mac;
        }

        public static int GetLastOctet(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP Address cannot be null or empty.");

            var octets = ipAddress.Split('.');
            if (octets.Length != 4)
                throw new FormatException("Invalid IP Address format.");

            if (int.TryParse(octets[octets.Length - 1], out int lastOctet))
                return lastOctet;
            else
                throw new FormatException("Invalid IP Address: Last part is not a valid number.");
        }

        public static string GetFirstThreeOctets(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP Address cannot be null or empty.");

            var octets = ipAddress.Split('.');
            if (octets.Length != 4)
                throw new FormatException("Invalid IP Address format.");

            return $"{octets[0]}.{octets[1]}.{octets[2]}.";
        }
        public static IPAddress GetNextIPAddress(IPAddress address, int increment)
        {
            byte[] ipBytes = address.GetAddressBytes();

            // 根据大端序反转字节数组
            Array.Reverse(ipBytes);

            // 从最低字节开始逐字节加上增量并进位
            var i = 0;
            for (var remaining = increment; i < ipBytes.Length && remaining > 0; ++i)
            {
                var sum = ipBytes[i] + remaining;
                ipBytes[i] = (byte)sum;
                remaining = sum >> 8;
            }

            // 将字节数组转换回大端序
            Array.Reverse(ipBytes);

            // 生成新的IP地址
            var res = new IPAddress(ipBytes);

            // 保持原始的 ScopeId（如果是 IPv6）
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                res.ScopeId = address.ScopeId;
            }

            return res;
        }
    }
}
