using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using SmartDockShared;
using SmartDockShared.Snmp;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace SmartDockDeploymentApp.Utils
{
	/// <summary>
	/// Writes a plain CSV log that lets a non IT user say exactly why network
	/// provisioning is not possible: whether a packet ever arrived, whether a
	/// router drops it, and whether its size is the problem.
	/// </summary>
	public static class NetworkDiagnosticHelper
	{
		public const string FileNamePrefix = "NetworkDiagnostic_";
		private const string FileNameExtension = ".csv";
		private const string FileNameTimeFormat = "yyyyMMdd_HHmmss";
		private const string DebugLogFolderName = "DebugLog";
		private const int KeepDays = 2;
		private const int KeepFileCount = 10;
		private const string Header = "Time,Target,Test,Result,Detail";

		private const int TcpTimeoutMs = 4000;
		private const int PingTimeoutMs = 2000;
		private const int TraceMaxHops = 8;
		private const int TraceTimeoutMs = 1000;
		private const int SnmpReadTimeoutMs = 2000;
		private const int MaxDockCount = 10;
		private const long MaxFileSize = 1024 * 1024;
		private const int DuplicateSeconds = 30;
		public const string MqttCertTest = "MQTT Client Certificate";

		private static readonly SemaphoreSlim _runLock = new(1, 1);
		private static readonly object _writeLock = new();
		private static readonly Dictionary<string, DateTime> _lastWrite = new();
		private static DateTime _lastMqttHandshake = DateTime.MinValue;
		private static int _mqttHandshakeCount;
		private static readonly Dictionary<string, DateTime> _lastRestRequest = new();
		private static DateTime _lastRestRequestTime = DateTime.MinValue;
		private static int _restRequestCount;
		private static string _currentFilePath;

		/// <summary>
		/// The path is built again on every access from the app data folder and app name.
		/// </summary>
		public static string FolderPath => Path.Combine(
			FileSystem.Current.AppDataDirectory,
			AppInfo.Current.Name,
			RestfulAPI_SimDatabase.SimulationDatabase.SimulationDatabaseWord,
			DebugLogFolderName);

		/// <summary>
		/// Start page calls this once when the APP is opened. The point is to know
		/// whether devices ever try to call back at all, before the user presses
		/// Deploy, because a device that never tries leaves no record anywhere else.
		/// </summary>
		public static void Initial()
		{
			try
			{
				// Plain messages from the whole APP go through Write, because they
				// share the same CSV format. Line and Now live here, so the hook
				// has to be registered here too.
				DiagnosticLog.WriteEvent = Write;
				// Every request that reaches port 8000 comes here from the REST server.
				RestfulAPI_Server.Web.WebAppHostProgram.RequestReceived = NoteRestRequest;
				// This uses WriteLines directly, so the start row is never held back by the
				// duplicate check.
				WriteLines(new List<string>
				{
					Line(Now(), "-", "APP Started",
						$"{AppInfo.Current.Name} {AppInfo.Current.VersionString}",
						"Everything below this line belongs to a new run of the APP."),
				});
				// Cleanup reads _currentFilePath and deletes files, so it takes the same lock as
				// rotation and appends.
				lock (_writeLock)
					CleanOldFiles();
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Called for every request that reaches port 8000. This is the only place
		/// that can prove one device has actually opened a connection to the APP,
		/// because a device talking back leaves nothing else behind.
		/// </summary>
		/// <remarks>
		/// target is the IP the device sent from.
		/// </remarks>
		public static void NoteRestRequest(string target, string api)
		{
			try
			{
				lock (_writeLock)
				{
					// The count rises even without a target, but only a non-blank target gets a
					// per-device time, which ReturnPathLine reads.
					_restRequestCount++;
					_lastRestRequestTime = DateTime.Now;
					if (!string.IsNullOrWhiteSpace(target))
						_lastRestRequest[target] = DateTime.Now;
				}
				// This goes through Write, so the same api from the same IP within 30 s is counted
				// but logged only once.
				Write(target ?? "", "REST Request Received", api,
					"The device reached the APP on port 8000. This is the first hop " +
					"of the return path (device to APP). If this line never appears " +
					"for a device, either the device never tried, or the return " +
					"traffic is blocked before it gets here.");
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Writes one row to the same CSV file. The same row repeated within
		/// DuplicateSeconds is skipped, and every MQTT client certificate row is
		/// counted as a TLS handshake that reached the APP.
		/// </summary>
		public static void Write(string target, string test, string result, string detail)
		{
			try
			{
				// The handshake is counted before the duplicate check. A certificate row skipped
				// as a repeat is still counted.
				if (test == MqttCertTest)
				{
					lock (_writeLock)
					{
						_mqttHandshakeCount++;
						_lastMqttHandshake = DateTime.Now;
					}
				}
				// The key covers every field except the time. The same row at 0 s and 20 s is
				// written once, and again at 31 s.
				var key = $"{target}|{test}|{result}|{detail}";
				lock (_writeLock)
				{
					if (_lastWrite.TryGetValue(key, out var at) &&
						(DateTime.Now - at).TotalSeconds < DuplicateSeconds)
						return;
					// The map is cleared once it passes 500 keys, to keep it bounded. Right after
					// a clear, a repeat may be written once more.
					if (_lastWrite.Count > 500)
						_lastWrite.Clear();
					_lastWrite[key] = DateTime.Now;
				}
				WriteLines(new List<string> { Line(Now(), target, test, result, detail) });
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Writes what discovery actually returned for every discovered device,
		/// including the server address the device stores.
		/// </summary>
		public static void LogDiscovered(IEnumerable<DiscoveredDevice> devices, string stage)
		{
			try
			{
				if (devices == null)
					return;
				var lines = new List<string>();
				var now = Now();
				foreach (var d in devices)
				{
					var ip = d.IPAddress == null ? "" : d.IPAddress.ToString();
					var v = d.Variable;
					// Null and blank are reported differently. Null means the value was absent,
					// and whitespace only means the device holds nothing.
					var serverUrl = v.ServerUrl == null ? "Not Returned"
						: v.ServerUrl.Trim().Length == 0 ? "Empty" : v.ServerUrl;
					lines.Add(Line(now, ip, stage + " - Stored Server URL", serverUrl,
						"The address this device will connect back to. It must match the " +
						"server IP shown in the APP. Empty is expected while the Device " +
						"Status line below says Provisioned=False, because an unbound " +
						"device holds no address yet. Not Returned means the value was " +
						"absent from the SNMP reply."));
					lines.Add(Line(now, ip, stage + " - Device", v.Model ?? "",
						$"SerialNo={v.SerialNo}, UUID={v.UUID}, EthMAC={v.EthMACAddress}"));
					lines.Add(Line(now, ip, stage + " - Device Status",
						$"MQTT={v.MQTTConnectionStatus} Net={v.NetworkConnectionStatus}",
						$"Provisioned={v.IsProvisioned}, ClearFlag={v.ClearProvisionFlag}, " +
						$"Quality={v.NetworkConnectionQuality}, HasPinCodeOID={v.Has_PingCode_Endpoint}, " +
						$"HasClearProvisionOID={v.Has_ClearProvision_Endpoint}"));
				}
				// An empty sequence writes nothing, not even a header row.
				if (lines.Count == 0)
					return;
				WriteLines(lines);
			}
			catch (Exception) { }
		}

		public static bool HasLog()
		{
			try
			{
				// A file holding only the header still counts as a log.
				return GetLogFiles().Any(file => file.Length > 0);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void CopyToFolder(string folderPath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(folderPath))
					return;
				foreach (var file in GetLogFiles())
				{
					if (file.Length <= 0)
						continue;
					// An existing copy at the destination is overwritten.
					File.Copy(file.FullName, Path.Combine(folderPath, file.Name), true);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Copies the TXT files out of DebugLog into a subfolder so they are not mixed
		/// with the CSV at the top level.  Network recovery logs are skipped.
		/// </summary>
		public static void CopyDebugLogToFolder(string folderPath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(folderPath))
					return;
				var src = new DirectoryInfo(FolderPath);
				if (!src.Exists)
					return;
				var files = src.GetFiles("*.txt")
					.Where(file => !file.Name.StartsWith("NetworkRecovery_"))
					.ToArray();
				if (files.Length == 0)
					return;
				var target = Path.Combine(folderPath, DebugLogFolderName);
				if (!Directory.Exists(target))
					Directory.CreateDirectory(target);
				foreach (var file in files)
					File.Copy(file.FullName, Path.Combine(target, file.Name), true);
			}
			catch (Exception) { }
		}

		private static List<FileInfo> GetLogFiles()
		{
			try
			{
				var folder = new DirectoryInfo(FolderPath);
				if (!folder.Exists)
					return new List<FileInfo>();
				return folder.GetFiles($"{FileNamePrefix}*{FileNameExtension}").ToList();
			}
			catch (Exception)
			{
				return new List<FileInfo>();
			}
		}

		/// <summary>
		/// Runs the full set of reachability checks in the background and appends
		/// the result to this session's log file.  Never throws: diagnostics must
		/// never be able to crash provisioning itself.
		/// </summary>
		public static async Task RunAsync(string serverIP, List<string> dockIPs, string trigger)
		{
			// Only one run at a time, so two runs never mix their rows. This is a SemaphoreSlim
			// rather than _writeLock because the run awaits pings and SNMP reads, and a lock
			// cannot be held across an await.
			await _runLock.WaitAsync();
			try
			{
				var lines = new List<string>();
				var now = Now();

				lines.Add(Line(now, "-", "Session", trigger, $"{AppInfo.Current.Name} {AppInfo.Current.VersionString}"));
				lines.Add(Line(now, "-", "Selected Server IP", serverIP ?? "", "The IP the user picked on the start page. Dock connects back to this address."));
				// dockIPs must not be null. If it is, the exception is swallowed and nothing from
				// this run is written.
				lines.Add(Line(now, "-", "Disconnected Device Count", dockIPs.Count.ToString(), "Devices still not connected after Bind / AutoRebind."));
				lines.Add(RestRequestLine(now));
				lines.Add(MqttHandshakeLine(now));
				lines.Add(FirewallLine(now));

				var interfaces = GetActiveInterfaces().ToList();
				var localAddresses = new List<IPAddress>();
				foreach (var nic in interfaces)
				{
					var addrs = nic.GetIPProperties().UnicastAddresses
						.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
								 || a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
						.Select(a => a.Address).ToList();
					localAddresses.AddRange(addrs);
					lines.Add(Line(Now(), nic.Name, "Local Interface (ipconfig)", nic.NetworkInterfaceType.ToString(),
						string.Join(" / ", addrs.Select(a => a.ToString()))));
				}
				lines.Add(Line(Now(), "Local", "Active Interface Count", interfaces.Count.ToString(),
					interfaces.Count > 1
						? "More than one network interface is up. Packets may leave through the wrong one. " +
						  "Disable every interface except the one that reaches the devices, then restart the APP " +
						  "and pick the IP again."
						: "Only one interface is up, so there is no ambiguity about which one the packets take."));

				var listeners = GetListeners();
				lines.Add(LocalListenerLine(listeners, 8883));
				lines.Add(LocalListenerLine(listeners, RestfulAPI_Server.WebAppHost.HttpsPort));

				var count = 0;
				var traceDone = false;
				foreach (var ipText in dockIPs)
				{
					// The check comes before count++, so invalid addresses also use up the limit.
					// With 13 addresses, 10 are tested and the row says 3 skipped.
					if (count >= MaxDockCount)
					{
						lines.Add(Line(Now(), "-", "Device Limit", "Skipped",
							$"Only the first {MaxDockCount} disconnected devices are tested. {dockIPs.Count - MaxDockCount} skipped."));
						break;
					}
					count++;

					if (!IPAddress.TryParse(ipText, out var ip))
					{
						lines.Add(Line(Now(), ipText, "Address", "Invalid", "Not a valid IP address."));
						continue;
					}

					// This only marks the row. The tests below still run for a local address.
					if (localAddresses.Any(a => a.Equals(ip)))
					{
						lines.Add(Line(Now(), ipText, "Target Is This PC", "Yes",
							"This address belongs to the APP machine itself, so every connectivity " +
							"test below is the PC talking to itself and proves nothing about the " +
							"real device. Either this is a simulated device, or the stored IP for " +
							"this device is stale."));
					}

					lines.AddRange(await StoredServerUrlLinesAsync(ip, serverIP));
					lines.Add(RouteSourceLine(ip, serverIP));
					lines.Add(SubnetLine(ip, serverIP));
					lines.Add(ReturnPathLine(ip));

					// The 32 byte ping has no Don't Fragment flag, so it serves as a baseline for
					// plain reachability.
					lines.Add(await PingLineAsync(ip, 32, false));
					// 1472 bytes of payload plus the 8 byte ICMP header and the 20 byte IPv4
					// header make 1500, a full Ethernet frame. With Don't Fragment set, success at
					// 1400 but failure here places the path MTU between the two sizes.
					lines.Add(await PingLineAsync(ip, 1472, true));
					lines.Add(await PingLineAsync(ip, 1400, true));

					// Hop count is only interesting once it is known that the device
					// is not on the APP's own subnet, because on the same subnet there
					// are no routers to count. Run it once, not once per device.
					if (!traceDone && IsDifferentSubnet(ip, serverIP))
					{
						traceDone = true;
						lines.AddRange(await TraceRouteLinesAsync(ip));
					}
				}

				// All rows of a run go out in one WriteLines call, so they stay together in the
				// file even while Write appends from other threads.
				WriteLines(lines);
			}
			catch (Exception)
			{
				// Nothing to do here: diagnostics must not affect the caller.
			}
			finally
			{
				_runLock.Release();
			}
		}

		/// <summary>
		/// One line that says whether any device has reached the MQTT TLS layer.
		/// "Never" here points at the path between the device and the APP
		/// (firewall, router, IPS) or at a device that never tried.
		/// </summary>
		private static string MqttHandshakeLine(string time)
		{
			int count;
			DateTime last;
			lock (_writeLock)
			{
				count = _mqttHandshakeCount;
				last = _lastMqttHandshake;
			}
			if (count == 0)
				return Line(time, "Local", "MQTT TLS Handshake Reached", "Never",
					"No device has sent a certificate to port 8883 since the APP started. " +
					"Two causes look the same here: the TLS packets are being dropped on the " +
					"path (MTU / IPS / firewall), or the device never tried at all. Check " +
					"Stored Server URL first - if the device holds no address or the wrong " +
					"one, it was never going to try.");
			return Line(time, "Local", "MQTT TLS Handshake Reached", $"{count} time(s), last at " +
				$"{last:yyyy-MM-dd HH:mm:ss}",
				"Devices do reach the TLS layer on port 8883, so the network path into the " +
				"APP works. Read the MQTT Client Certificate lines to see whether they were " +
				"accepted.");
		}

		/// <summary>
		/// Reads back over SNMP v3 what the device itself is storing about its server.
		/// When the value returns the selected IP, the device already knows where to
		/// connect back to, and a failure must be judged as a failure of the return
		/// path rather than of provisioning.
		/// </summary>
		private static async Task<List<string>> StoredServerUrlLinesAsync(IPAddress ip, string serverIP)
		{
			var lines = new List<string>();
			var ipText = ip.ToString();
			var now = Now();
			try
			{
				var result = await SnmpManager.GetDeviceDataV3Async(ipText, new OctetString("lwip"), SnmpReadTimeoutMs);
				// Null and a zero-length reply are both treated as no answer. Neither says
				// anything about what the device stores.
				if (result == null || result.Length == 0)
				{
					// A control row, so an "Empty" server address can be told apart
					// from a read that simply never got an answer. Without this an
					// SNMP transport failure and a device storing nothing look
					// identical.
					lines.Add(Line(now, ipText, "SNMP Read Check (Control)", "No Response",
						"The device returned nothing over SNMP, so none of its stored values can be checked. " +
						"Treat this as unknown, not as empty."));
					return lines;
				}
				// SerialNo is in the same bulk, so a reply that carries it but not
				// the server address tells the two apart: the device answered and
				// deliberately holds nothing, versus the value being absent from the
				// reply for some other reason. A reply with no serial at all is
				// incomplete and must not be read as "stores nothing".
				var serialNo = FindOidValue(result, DeviceOID.SerialNo);
				lines.Add(Line(now, ipText, "SNMP Read Check (Control)",
					serialNo == null ? "Incomplete" : "OK",
					serialNo == null
						? $"The device answered with {result.Length} value(s) but no SerialNo, so the reply is incomplete and the values below are unreliable."
						: $"SerialNo={serialNo} came back in the same read, so any Empty below really is the device not storing a value."));
				var serverUrl = FindOidValue(result, DeviceOID.ServerUrl);
				var mqtt = FindOidValue(result, DeviceOID.MQTTStatus);
				if (serverUrl == null)
				{
					lines.Add(Line(now, ipText, "Stored Server URL (After Bind)", "Not Returned",
						"The device answered but did not include this value at all. It is not the same as the device storing an empty address."));
				}
				else if (serverUrl.Trim().Length == 0)
				{
					lines.Add(Line(now, ipText, "Stored Server URL (After Bind)", "Empty",
						"The device answered but holds no address. Check the Bind Scan lines above: if the device reports Provisioned=False then it was never bound, which is a different problem from a bound device losing the address."));
				}
				else
				{
					var expected = TrimServerIP(serverIP);
					var match = !string.IsNullOrEmpty(expected)
						&& serverUrl.Contains(expected, StringComparison.OrdinalIgnoreCase);
					lines.Add(Line(now, ipText, "Stored Server URL (After Bind)", serverUrl,
						match
							? $"Matches the selected server IP {expected}. The device is pointed at the right address, so the failure is on the return path."
							: $"Does NOT contain the selected server IP {expected}. The device is trying to connect back to the wrong address."));
				}
				lines.Add(Line(now, ipText, "Device MQTT Status (After Bind)", mqtt == null ? "Not Returned" : mqtt.Trim().Length == 0 ? "Empty" : mqtt,
					"Read straight from the device over SNMP. 0 means the device itself thinks it is not connected."));
			}
			catch (Exception ex)
			{
				lines.Add(Line(now, ipText, "Stored Server URL (After Bind)", "Error", "SNMP read failed. " + ex.Message));
			}
			return lines;
		}

		/// <summary>
		/// Pulls one value out of a raw SNMP v3 bulk read by its OID, or null when
		/// the reply does not contain it.
		/// </summary>
		private static string FindOidValue(Variable[] variables, ObjectIdentifier oid)
		{
			foreach (var v in variables)
				if (v.Id == oid)
					return v.Data.ToString().TrimEnd('\0');
			return null;
		}

		/// <summary>
		/// The server IP can carry a suffix after a space. Device values do not
		/// include it, so it has to be stripped before a device value can be
		/// compared against it.
		/// </summary>
		private static string TrimServerIP(string serverIP)
		{
			var text = serverIP ?? "";
			var space = text.IndexOf(' ');
			if (space > 0)
				text = text.Substring(0, space);
			return text;
		}

		/// <summary>
		/// The source IP Windows actually uses to reach a device, read from the OS
		/// routing table, compared with the selected server IP. "Unknown" here means
		/// there is no route to the device.
		/// </summary>
		private static string RouteSourceLine(IPAddress ip, string serverIP)
		{
			var now = Now();
			var source = GetRouteSourceIP(ip);
			if (string.IsNullOrEmpty(source))
				return Line(now, ip.ToString(), "Route Source IP", "Unknown", "No route to this device.");
			var expected = TrimServerIP(serverIP);
			if (string.Equals(source, expected, StringComparison.OrdinalIgnoreCase))
				return Line(now, ip.ToString(), "Route Source IP", "Match",
					$"OS sends from {source}, same as the selected server IP.");
			return Line(now, ip.ToString(), "Route Source IP", "Mismatch",
				$"OS sends from {source} but the selected server IP is {expected}. " +
				"The device was told to connect back to an address the APP is not reachable on.");
		}

		/// <summary>
		/// One line that says how many requests have reached port 8000 since the APP
		/// started, and when the last one arrived.
		/// </summary>
		private static string RestRequestLine(string time)
		{
			int count;
			DateTime last;
			lock (_writeLock)
			{
				count = _restRequestCount;
				last = _lastRestRequestTime;
			}
			if (count == 0)
				return Line(time, "Local", "REST Request Received", "Never",
					"No device has reached port 8000 since the APP started. The return " +
					"path (device to APP) is not working at all, so nothing after it can " +
					"work either. Check Stored Server URL first - if the device holds no " +
					"address or a wrong one, it was never going to try. If the address is " +
					"correct, the return traffic is being blocked on the path.");
			return Line(time, "Local", "REST Request Received", $"{count} time(s), last at " +
				$"{last:yyyy-MM-dd HH:mm:ss}",
				"Devices do reach port 8000, so the return path works up to the REST " +
				"layer. If MQTT TLS Handshake below says Never, only 8883 is blocked, not " +
				"the whole return path.");
		}

		/// <summary>
		/// Combines the REST requests seen from this device with the MQTT handshakes
		/// seen from any device into one verdict on the return path.
		/// </summary>
		private static string ReturnPathLine(IPAddress ip)
		{
			var now = Now();
			var ipText = ip.ToString();
			DateTime seen;
			DateTime handshake;
			lock (_writeLock)
			{
				// When the IP is missing, TryGetValue leaves default(DateTime), which is
				// DateTime.MinValue, the same marker as never seen.
				_lastRestRequest.TryGetValue(ipText, out seen);
				handshake = _lastMqttHandshake;
			}
			if (seen == DateTime.MinValue)
				return Line(now, ipText, "Return Path (device to APP)", "REST Never Seen",
					"This device has never reached port 8000 since the APP started. The APP " +
					"can talk to the device (SNMP works), but the device cannot talk back. " +
					"Firewall and routing rules must allow the device to open connections " +
					"toward the APP, not only the other way round.");
			// The handshake time is global, not tied to this device. Any device's handshake counts
			// here.
			if (handshake == DateTime.MinValue)
				return Line(now, ipText, "Return Path (device to APP)", $"REST OK at {seen:HH:mm:ss}, MQTT Never",
					"The device reached port 8000 but no device has ever reached port 8883. " +
					"Port 8000 is open on the return path and 8883 is not. Check the 8883 " +
					"rule specifically, and whether an IPS is inspecting or dropping TLS on " +
					"that port.");
			return Line(now, ipText, "Return Path (device to APP)",
				$"REST OK at {seen:HH:mm:ss}, MQTT reached at {handshake:HH:mm:ss}",
				"Both hops of the return path have worked at least once. If the device is " +
				"still offline, look at the MQTT Client Certificate and MQTT Client " +
				"Disconnected lines rather than at the network.");
		}

		private static string SubnetLine(IPAddress ip, string serverIP)
		{
			var now = Now();
			try
			{
				// serverIP is parsed as given, without TrimServerIP, so a value that carries a
				// suffix reports Unknown.
				if (!IPAddress.TryParse(serverIP, out var server))
					return Line(now, ip.ToString(), "Subnet", "Unknown", "The server IP could not be parsed.");
				// The mask comes from the local interface that owns the server address. It is null
				// when no active interface holds that address.
				var mask = GetLocalMask(server);
				if (mask == null)
					return Line(now, ip.ToString(), "Subnet", "Unknown", "The subnet mask of the selected interface could not be read.");
				var same = InSameSubnet(ip, server, mask);
				return Line(now, ip.ToString(), "Subnet", same ? "Same Subnet" : "Different Subnet",
					same
						? $"Server {server}/{mask} and this device are on the same subnet, so no router is involved."
						: $"Server {server} (mask {mask}) and this device are on different subnets. Every packet in " +
						  "both directions must cross a router, and the return direction (device to APP) needs its own " +
						  "rule. Check the Ping TTL below: a value under 128 means the reply already crossed at least " +
						  "one router.");
			}
			catch (Exception ex)
			{
				return Line(now, ip.ToString(), "Subnet", "Error", ex.Message);
			}
		}

		private static bool IsDifferentSubnet(IPAddress ip, string serverIP)
		{
			try
			{
				if (!IPAddress.TryParse(serverIP, out var server))
					return false;
				var mask = GetLocalMask(server);
				if (mask == null)
					return false;
				return !InSameSubnet(ip, server, mask);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static IPAddress GetLocalMask(IPAddress serverAddress)
		{
			foreach (var nic in GetActiveInterfaces())
			{
				foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
				{
					if (unicast.Address.Equals(serverAddress))
						return unicast.IPv4Mask;
				}
			}
			return null;
		}

		private static bool InSameSubnet(IPAddress a, IPAddress b, IPAddress mask)
		{
			var bytesA = a.GetAddressBytes();
			var bytesB = b.GetAddressBytes();
			var bytesM = mask.GetAddressBytes();
			// Mixed address families, or a mask of a different length, count as not on the same
			// subnet.
			if (bytesA.Length != bytesB.Length || bytesA.Length != bytesM.Length)
				return false;
			for (var i = 0; i < bytesA.Length; i++)
			{
				if ((bytesA[i] & bytesM[i]) != (bytesB[i] & bytesM[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Sends one packet per router hop with Time To Live 1, 2, 3... and reads who
		/// answered with "TTL expired in transit". That gives the router list the
		/// packets really pass through on the way from the APP to the device, which
		/// is what separates "a router between us" from "no answer because of our own
		/// firewall" when only the device answers.
		/// </summary>
		/// <remarks>
		/// A hop that answers "*" did not reply in time, which is common on
		/// enterprise routers. The trace stops as soon as the device itself replies,
		/// so the list reads start-to-finish.
		/// </remarks>
		private static async Task<List<string>> TraceRouteLinesAsync(IPAddress ip)
		{
			var lines = new List<string>();
			try
			{
				var hops = new List<string>();
				// TTL runs from 1 to TraceMaxHops (8). A device more than 8 hops away ends the
				// list without a "(device)" entry. Every probe is counted as a hop, stars
				// included.
				for (var ttl = 1; ttl <= TraceMaxHops; ttl++)
				{
					// A new Ping is used for each hop and disposed in finally, so no probe reuses
					// another one's state.
					var ping = new Ping();
					try
					{
						var reply = await ping.SendPingAsync(ip, TraceTimeoutMs, new byte[32], new PingOptions(ttl, true));
						if (reply.Status == IPStatus.TtlExpired)
						{
							// On TtlExpired the reply address is the router that dropped the
							// packet, not the device.
							hops.Add($"{ttl}:{reply.Address}");
							continue;
						}
						if (reply.Status == IPStatus.Success)
						{
							hops.Add($"{ttl}:{reply.Address} (device)");
							break;
						}
						hops.Add($"{ttl}:*");
					}
					catch (Exception)
					{
						hops.Add($"{ttl}:*");
					}
					finally
					{
						try { ping.Dispose(); } catch (Exception) { }
					}
				}
				lines.Add(Line(Now(), ip.ToString(), "Route Hops", $"{hops.Count} hop(s)",
					string.Join(" > ", hops) +
					". Each entry is one router on the way from the APP to the device. A star means that hop did not " +
					"answer, which is common and not an error by itself. This is the outbound direction only; the " +
					"return direction can still be blocked."));
			}
			catch (Exception ex)
			{
				lines.Add(Line(Now(), ip.ToString(), "Route Hops", "Error", ex.Message));
			}
			return lines;
		}

		/// <summary>
		/// The Windows Firewall profile state, read from the registry. This is the
		/// one variable the APP can actually see; what a network policy upstream
		/// permits is not readable from here.
		/// </summary>
		private static string FirewallLine(string time)
		{
			try
			{
				var profiles = new List<string>();
				foreach (var p in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
				{
					// Registry.GetValue gives null both when the key is missing and when the value
					// is missing. Both are reported as Unknown.
					var v = Registry.GetValue(
						$@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{p}",
						"EnableFirewall", null);
					// Any non-zero value counts as On.
					var state = v == null ? "Unknown" : Convert.ToInt32(v) == 0 ? "Off" : "On";
					// "StandardProfile" is written as "Standard".
					profiles.Add($"{p.Replace("Profile", "")}={state}");
				}
				return Line(time, "Local", "Windows Firewall", string.Join(", ", profiles),
					"Read from the registry. This covers the built-in Windows Firewall only. A third party security suite " +
					"can still block traffic while every profile here says Off, and a Group Policy managed machine can " +
					"report Off while the policy still enforces rules.");
			}
			catch (Exception ex)
			{
				return Line(time, "Local", "Windows Firewall", "Unknown", ex.Message);
			}
		}

		private static async Task<string> TcpLineAsync(IPAddress ip, int port)
		{
			var time = Now();
			var stopwatch = Stopwatch.StartNew();
			using var client = new TcpClient(ip.AddressFamily);
			try
			{
				var connectTask = client.ConnectAsync(ip, port);
				// The connect races a fixed delay. The loser keeps running, so a late failure
				// still needs observing.
				var winner = await Task.WhenAny(connectTask, Task.Delay(TcpTimeoutMs));
				stopwatch.Stop();
				if (winner != connectTask)
				{
					// Observe the late outcome so a connection that eventually
					// fails after the timeout is not reported as an unobserved
					// exception later.
					_ = connectTask.ContinueWith(t => _ = t.Exception,
						TaskContinuationOptions.OnlyOnFaulted);
					return Line(time, ip.ToString(), $"TCP Port {port}", "Timeout",
						$"No answer within {TcpTimeoutMs} ms. " +
						"Packets are being dropped silently on the path (router / IPS may be blocking).");
				}
				// A connect that failed before the timeout throws here and is reported as Refused.
				await connectTask;
				return Line(time, ip.ToString(), $"TCP Port {port}", "Open",
					$"Connected in {stopwatch.ElapsedMilliseconds} ms.");
			}
			catch (Exception ex)
			{
				stopwatch.Stop();
				return Line(time, ip.ToString(), $"TCP Port {port}", "Refused",
					$"Failed in {stopwatch.ElapsedMilliseconds} ms. Packets did reach the device and came back, the router is not blocking. {ex.Message}");
			}
			finally
			{
				try { client.Close(); } catch (Exception) { }
			}
		}

		private static async Task<string> PingLineAsync(IPAddress ip, int size, bool dontFragment)
		{
			var time = Now();
			var testName = dontFragment ? $"Ping {size} Bytes (No Fragment)" : $"Ping {size} Bytes";
			var ping = new Ping();
			try
			{
				// The outgoing TTL is 64. The TTL in the row comes from the reply, so it reflects
				// the device's side.
				var reply = await ping.SendPingAsync(ip, PingTimeoutMs, new byte[size], new PingOptions(64, dontFragment));
				if (reply.Status == IPStatus.Success)
					return Line(time, ip.ToString(), testName, "Success",
						$"{reply.RoundtripTime} ms, TTL {reply.Options?.Ttl}");
				if (dontFragment && reply.Status == IPStatus.PacketTooBig)
					return Line(time, ip.ToString(), testName, "Too Big",
						"Path MTU is smaller than this packet. Large TLS handshakes may stall.");
				return Line(time, ip.ToString(), testName, reply.Status.ToString(),
					dontFragment ? "Large packet did not get through. Path MTU or ICMP Type 3 may be blocked." : "No reply.");
			}
			catch (Exception ex)
			{
				return Line(time, ip.ToString(), testName, "Error", ex.Message);
			}
			finally
			{
				try { ping.Dispose(); } catch (Exception) { }
			}
		}

		private static string LocalListenerLine(IPEndPoint[] listeners, int port)
		{
			var now = Now();
			var matches = listeners.Where(e => e.Port == port).ToArray();
			if (matches.Length == 0)
				return Line(now, "Local", $"Listening Port {port}", "Not Listening",
					"The APP is not listening on this port. Devices cannot connect back.");
			var bound = string.Join(" / ", matches.Select(e => e.Address.ToString()));
			// Binding to either IPv4 Any or IPv6 Any counts as listening on all addresses.
			var any = matches.Any(e => IPAddress.Any.Equals(e.Address) || IPAddress.IPv6Any.Equals(e.Address));
			return Line(now, "Local", $"Listening Port {port}", any ? "Listening (Any)" : "Listening (Bound)",
				any
					? $"Bound to all addresses, so it stays reachable whichever interface the device comes in on. {bound}"
					: $"Bound to specific addresses only. If the PC IP changes, devices can no longer reach this port " +
					  $"until the APP is restarted. {bound}");
		}

		private static string GetRouteSourceIP(IPAddress target)
		{
			try
			{
				using var socket = new System.Net.Sockets.Socket(target.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
				// Connecting a UDP socket sends no packet. It only makes the OS choose a route and
				// a local address, so the port number is arbitrary. No route throws, and the
				// result is "".
				socket.Connect(target, 65530);
				if (socket.LocalEndPoint is IPEndPoint local)
					return local.Address.ToString();
				return "";
			}
			catch (Exception)
			{
				return "";
			}
		}

		private static IEnumerable<NetworkInterface> GetActiveInterfaces()
		{
			try
			{
				// ToList runs the query inside the try. Loopback and tunnel adapters are left out,
				// so the interface count reflects real adapters only.
				return NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.OperationalStatus == OperationalStatus.Up
							 && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
							 && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
					.ToList();
			}
			catch (Exception)
			{
				return new List<NetworkInterface>();
			}
		}

		private static IPEndPoint[] GetListeners()
		{
			try
			{
				return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
			}
			catch (Exception)
			{
				return Array.Empty<IPEndPoint>();
			}
		}

		private static void WriteLines(List<string> lines)
		{
			try
			{
				lock (_writeLock)
				{
					// Each batch is one append under the lock, so rows from concurrent writers
					// never interleave inside a batch.
					File.AppendAllText(GetCurrentFilePath(), string.Join(Environment.NewLine, lines) + Environment.NewLine);
				}
			}
			catch (Exception)
			{
			}
		}

		private static string GetCurrentFilePath()
		{
			var folder = FolderPath;
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			// The cached file is reused only while it still exists and is under MaxFileSize (1
			// MiB). Past that size a new file is started.
			if (_currentFilePath != null && File.Exists(_currentFilePath) && new FileInfo(_currentFilePath).Length < MaxFileSize)
				return _currentFilePath;
			// This runs only on the first write after start. The newest existing file is resumed
			// when it is still under 1 MiB. Names sort by time because yyyyMMdd_HHmmss sorts the
			// same as text.
			if (_currentFilePath == null)
			{
				var oldFile = GetLogFiles()
					.OrderByDescending(file => file.Name)
					.FirstOrDefault();
				if (oldFile != null && oldFile.Length < MaxFileSize)
				{
					_currentFilePath = oldFile.FullName;
					return _currentFilePath;
				}
			}

			_currentFilePath = Path.Combine(folder, FileNamePrefix + DateTime.Now.ToString(FileNameTimeFormat) + FileNameExtension);
			// The header goes only into a newly created file. Resumed and appended files never get
			// it again.
			File.WriteAllText(_currentFilePath, Header + Environment.NewLine);
			// This runs after _currentFilePath has been set, so the new file is the one skipped.
			// The caller already holds _writeLock.
			CleanOldFiles();
			return _currentFilePath;
		}

		private static void CleanOldFiles()
		{
			try
			{
				var OldestTime = DateTime.Now.AddDays(-KeepDays);
				// Files are ordered newest first by the time in their name. A file is deleted when
				// it is older than KeepDays (2) or falls at index 10 or later. The current file is
				// never deleted but still takes up an index.
				var files = GetLogFiles().OrderByDescending(file => GetFileTime(file)).ToList();
				for (var index = 0; index < files.Count; index++)
				{
					if (string.Equals(files[index].FullName, _currentFilePath, StringComparison.OrdinalIgnoreCase))
						continue;
					if (GetFileTime(files[index]) < OldestTime || index >= KeepFileCount)
						files[index].Delete();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The time in the name is used first because LastWriteTime moves on every append.
		/// LastWriteTime is used only when the name does not parse.
		/// </summary>
		private static DateTime GetFileTime(FileInfo file)
		{
			try
			{
				var name = Path.GetFileNameWithoutExtension(file.Name);
				if (name.StartsWith(FileNamePrefix) &&
					DateTime.TryParseExact(
						name.Substring(FileNamePrefix.Length),
						FileNameTimeFormat,
						System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.None,
						out var value))
					return value;
			}
			catch (Exception)
			{
			}
			return file.LastWriteTime;
		}

		private static string Now()
		{
			// Local time with second resolution. Rows from the same second are not ordered by this
			// value.
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		private static string Line(string time, string target, string test, string result, string detail)
		{
			string CsvEscape(string s)
			{
				if (s == null) return "";
				// A field is quoted only when it holds a comma, a quote or a newline. Quotes
				// inside are doubled, so a"b becomes "a""b".
				if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
				{
					s = s.Replace("\"", "\"\"");
					s = '"' + s + '"';
				}
				return s;
			}
			return string.Join(",",
				CsvEscape(time), CsvEscape(target), CsvEscape(test), CsvEscape(result), CsvEscape(detail));
		}
	}
}
