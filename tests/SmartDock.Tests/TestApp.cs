using System.Net;
using System.Security.Cryptography.X509Certificates;
using RestfulAPI_Server;
using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web;
using RestfulAPI_SimDatabase;
using MQTTnet.Samples.Server;
using SmartDockShared;
using SmartDockShared.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartDock.Tests;

/// <summary>
/// The one app-data folder, SDK, REST server and MQTT broker of this test run: the parts keep
/// their state in statics, as in the app, so every test shares them. They are the app's, made by
/// its start in this process and started through its Start page (see AppUi), on the run's own network.
/// </summary>
internal static class TestApp
{
    /// <summary>The address the REST server listens on now.</summary>
    public static IPAddress ServerAddress => RestfulAPI_ServerIP.ServerIP;

    /// <summary>The app's folder (its database and store), as the app made it on start.</summary>
    public static string AppData => AppUi.AppDir;

    /// <summary>The app's REST server (HTTPS, port 8000).</summary>
    public static WebAppHost Server
    {
        get
        {
            AppUi.Started.GetAwaiter().GetResult();
            return WebAppHost.WebAppHost_Interface;
        }
    }

    /// <summary>The SDK's site, in the app's one SDK.</summary>
    public static Site Site
    {
        get
        {
            _ = AppData;
            return SmartDockSDK.Instance.DockNaviSite!;
        }
    }

    /// <summary>The MQTT broker (TLS, port 8883) and the SDK's own client on it, as the app starts them.</summary>
    public static Task Broker => AppUi.Started;

    /// <summary>
    /// The server certificate, made from the PEM text the database generated, as the app does.
    /// </summary>
    public static X509Certificate2 Certificate => Certificate_Manager.ConvertPemToCertificates(
        SimulationDatabase.MQTT_PemCert, SimulationDatabase.MQTT_PemPrivateKey, SimulationDatabase.MQTT_PemCert)[0];

    /// <summary>
    /// An HTTPS client, as a dock is, to the server's current address; it trusts only the
    /// generated certificate.
    /// </summary>
    public static HttpClient Client()
    {
        _ = Server;
        string thumbprint = Certificate.Thumbprint;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificate?.Thumbprint == thumbprint,
        };
        return new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{RestfulAPI_ServerIP.ServerIP}:{WebAppHost.HttpsPort}"),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }
}

/// <summary>
/// The run's own network: a veth pair whose first end has an address, made before the database
/// makes its certificate (so that the certificate names the address) and removed when the run
/// ends. The app's Start page lists it as an Ethernet interface.
/// </summary>
internal static class TestNet
{
    public const string Interface = "sdtest0";
    public static readonly IPAddress Address = IPAddress.Parse("10.213.0.1");

    /// <summary>
    /// Addresses the server address tests move to, present from the start so that the certificate
    /// names them too: a second one on the run's interface (Moved, /30) and one on a second veth pair
    /// (Interface2, /30).
    /// </summary>
    public static readonly IPAddress Moved = IPAddress.Parse("10.213.1.1");
    public const string Interface2 = "sdtest2";
    public static readonly IPAddress Address2 = IPAddress.Parse("10.213.2.1");

    public static void Create()
    {
        Ip(false, "link", "del", Interface);
        Ip(false, "link", "del", Interface2);
        Ip(true, "link", "add", Interface, "type", "veth", "peer", "name", "sdtest1");
        Ip(true, "addr", "add", Address + "/24", "dev", Interface);
        Ip(true, "addr", "add", Moved + "/30", "dev", Interface);
        Ip(true, "link", "set", "sdtest1", "up");
        Ip(true, "link", "set", Interface, "up");
        Ip(true, "link", "add", Interface2, "type", "veth", "peer", "name", "sdtest3");
        Ip(true, "addr", "add", Address2 + "/30", "dev", Interface2);
        Ip(true, "link", "set", "sdtest3", "up");
        Ip(true, "link", "set", Interface2, "up");
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            Ip(false, "link", "del", Interface);
            Ip(false, "link", "del", Interface2);
        };
    }

    internal static void Ip(bool check, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo("ip") { RedirectStandardError = true };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = System.Diagnostics.Process.Start(start)!;
        process.WaitForExit();
        Assert.True(!check || process.ExitCode == 0, "ip " + string.Join(' ', args) + ": " + process.StandardError.ReadToEnd());
    }
}
