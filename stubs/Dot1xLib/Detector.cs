// Stand-in for Dot1xLib: the 802.1X state of a network interface, written from the callers in this repository; not the library's code.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Dot1xLib;

/// <summary>
/// What the callers read about a network interface: whether it authenticates with 802.1X.
/// </summary>
public class Dot1xInfo
{
    public bool Is802p1X { get; set; }
}

/// <summary>
/// Asks the interface's wpa_supplicant, over its control socket, which key management it runs.
/// An interface with no supplicant, or an unknown id, does not use 802.1X.
/// </summary>
public static class Detector
{
    private static readonly string[] ControlFolders = { "/run/wpa_supplicant", "/var/run/wpa_supplicant" };

    public static Dot1xInfo GetInterfaceDetails2(string nicId)
    {
        var name = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == nicId)?.Name;
        var control = name == null ? null : ControlFolders.Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);
        return new Dot1xInfo { Is802p1X = control != null && KeyManagement(control).Contains("802.1X") };
    }

    /// <summary>
    /// The key_mgmt line of the supplicant's STATUS reply, e.g. "IEEE 802.1X (no WPA)" or "WPA2-PSK";
    /// empty when the supplicant does not answer within a second.
    /// </summary>
    private static string KeyManagement(string controlPath)
    {
        var local = Path.Combine(Path.GetTempPath(), $"dot1x_{Environment.ProcessId}_{Guid.NewGuid():N}");
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(local));
            socket.Connect(new UnixDomainSocketEndPoint(controlPath));
            socket.ReceiveTimeout = 1000;
            socket.Send(Encoding.ASCII.GetBytes("STATUS"));
            var buffer = new byte[4096];
            var reply = Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
            return reply.Split('\n').FirstOrDefault(l => l.StartsWith("key_mgmt="))?.Substring(9) ?? "";
        }
        catch (SocketException)
        {
            return "";
        }
        finally
        {
            File.Delete(local);
        }
    }
}
