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
/// their state in statics, as in the app, so every test shares them.
/// </summary>
internal static class TestApp
{
    public static readonly IPAddress ServerAddress = IPAddress.Parse("127.0.0.2");

    private static readonly Lazy<string> _appData = new(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "smartdock-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        SimulationDatabase.GetSiteIDEvent1 += DeviceModelHelper.Get_Site_From_Model;
        SimulationDatabase.SiteID_Word = DeviceModelHelper.SiteID_Word;
        SimulationDatabase.Initialize(folder);
        // The SDK starts after the database on the same folder, as the app starts it (outside the
        // test's synchronization context, as the app's store is opened before any page runs).
        SmartDockSDK.Instance ??= new SmartDockSDK();
        Task.Run(() => SmartDockSDK.Instance.Initialize(folder)).GetAwaiter().GetResult();
        return folder;
    });

    private static readonly Lazy<Task> _broker = new(() => Task.Run(async () =>
    {
        _ = AppData;
        // The broker's handlers post their store work to this context; the app sets it to its UI
        // context from the Welcome page.
        Server_Simple_Samples._mainThreadContext = new SynchronizationContext();
        // SmartDockSDK.Server_IP keeps its default, 127.0.0.1, an address the generated
        // certificate names, so the SDK's own client accepts the broker.
        string pem = SimulationDatabase.MQTT_PemCert, key = SimulationDatabase.MQTT_PemPrivateKey;
        await Server_Simple_Samples.Run_Minimal_Server(Certificate_Manager.ConvertPemToCertificates(pem, key, pem));
        await SmartDockSDK.Instance.EnableMQTTAsync2(pem, key, pem);
    }));

    private static readonly Lazy<WebAppHost> _server = new(() =>
    {
        _ = AppData;
        RestfulAPI_ServerIP.ServerIP = ServerAddress;
        var host = new WebAppHost(new MessageDispatcher(), new CallbackLoggerProvider());
        host.StartAsync(Certificate).GetAwaiter().GetResult();
        Assert.False(WebAppHost.RestfulAPI_Fail_Flag, WebAppHost.RestfulAPI_Fail_Message);
        return host;
    });

    public static string AppData => _appData.Value;

    public static WebAppHost Server => _server.Value;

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
    public static Task Broker => _broker.Value;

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
