using System.Net;
using System.Security.Cryptography.X509Certificates;
using RestfulAPI_Server;
using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web;
using RestfulAPI_SimDatabase;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartDock.Tests;

/// <summary>
/// The one app-data folder and REST server of this test run: the parts keep their state in
/// statics, as in the app, so every test shares them.
/// </summary>
internal static class TestApp
{
    public static readonly IPAddress ServerAddress = IPAddress.Parse("127.0.0.2");

    private static readonly Lazy<string> _appData = new(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "smartdock-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        SimulationDatabase.GetSiteIDEvent1 = model => "SiteID_" + model;
        SimulationDatabase.SiteID_Word = "SiteID_";
        SimulationDatabase.Initialize(folder);
        return folder;
    });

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
