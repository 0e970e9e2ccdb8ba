using System.Net.Sockets;
using System.Security.Authentication;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using Serilog;
using SmartDockShared.Mqtt.Payload;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MQTTnet.Packets;

namespace SmartDockShared.Mqtt;

/// <summary>
/// Wraps a managed MQTTnet client that reconnects after a drop. Topics, certificates and the local
/// bind address are fixed at construction and applied when ConnectAsync runs.
/// </summary>
public class MqttClient : IDisposable
{
    private IList<string> subscribes { get; init; }
    public delegate void RecieveEventHandler(string topic, string payload);

    public MessageHandler MessageHandler { get; set; }
    public event RecieveEventHandler RecieveEventHandler1;

    private IManagedMqttClient client { get; init; }
    private string url { get; init; }
    private int port { get; init; }
    private string clientId { get; init; }
    private string localIp { get; init; }
    private Tuple<string, string, string> pemCerts { get; init; }

    public MqttClient(
        string url, int port, string clientId,
        Tuple<string, string, string> pemCerts,
        IList<string> subscribes, string localIp = "")
    {
        this.client = new MqttFactory().CreateManagedMqttClient();
        // An empty or whitespace url falls back to SmartDockSDK.Server_IP.
        this.url = string.IsNullOrWhiteSpace(url) ? SmartDockSDK.Server_IP.ToString() : url;
        this.port = port;
        this.clientId = clientId;
        this.pemCerts = pemCerts;
        this.subscribes = subscribes;
        this.localIp = localIp;
    }

    public void Dispose()
    {
        try
        {
            this.client.StopAsync(true);
            this.client.Dispose();
            GC.SuppressFinalize(this);
        }
        catch
        {
        }
    }

    public async Task ConnectAsync()
    {
        try
        {
            // Item1 is the client certificate PEM, Item2 its RSA private key PEM and Item3 the CA
            // PEM. Bad PEM throws here and ends up in the catch below.
            var certs = ConvertPemToCertificates(
                pemCerts.Item1,
                pemCerts.Item2,
                pemCerts.Item3);
            var clientOptions = new MqttClientOptionsBuilder()
                .WithTcpServer(url, port, AddressFamily.Unspecified)
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                .WithTlsOptions(o =>
                {
                    o.UseTls(true);
                    o.WithClientCertificates(certs);
                    o.WithSslProtocols(SslProtocols.Tls12);
                    o.WithCertificateValidationHandler(args =>
                    {
                        Log.Debug($"The_Certificate Validation: {args}");
                        // certs[^1] is the CA built from pemCa, because ConvertPemToCertificates
                        // always puts it last.
                        return ValidateServerCertificate(args.Certificate, args.Chain, args.SslPolicyErrors, certs[^1]);
                    });
                    o.WithAllowRenegotiation(true);
                    o.WithIgnoreCertificateRevocationErrors(true);
                })
                .WithClientId(clientId)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(15))
                .WithCleanSession()
                .Build();

            var options = new ManagedMqttClientOptionsBuilder()
                .WithAutoReconnectDelay(TimeSpan.FromSeconds(5))
                .WithClientOptions(clientOptions)
                .Build();

            //Bind Local IP
            if (!string.IsNullOrEmpty(localIp) &&
                IPAddress.TryParse(localIp, out var ip))
            {
                //只有當本機 IP 不是loopback 時，MQTT 客戶端才會綁定對應的裝置 IP
                if (!IPAddress.IsLoopback(ip))
                {
                    // 必須強轉型別
                    if (clientOptions.ChannelOptions is MqttClientTcpOptions tcpOptions)
                    {
                        // Port 0 lets the OS pick the local port, so only the outgoing address is
                        // pinned.
                        tcpOptions.LocalEndpoint = new IPEndPoint(ip, 0);
                        Log.Information($"Mqtt client binding to local IP: {localIp} (Family: {ip.AddressFamily})");
                    }
                }
                else
                {
                    Log.Information($"Skip binding. Mqtt client local IP is Loopback: {localIp}");
                }
            }

            client.ConnectedAsync += OnConnectedAsync;
            client.DisconnectedAsync += OnDisconnectedAsync;
            client.ConnectingFailedAsync += OnConnectingFailedAsync;
            client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;

            var topicFilters =
                subscribes
                    .Select(s => new MqttTopicFilter
                    {
                        Topic = s
                    })
                    .ToList();
            // Subscribing before StartAsync is allowed. The managed client queues the filters and
            // sends them once connected.
            await client.SubscribeAsync(topicFilters);

            await client.StartAsync(options);
        }
        catch (Exception ex)
        {
            // Connect failures are not rethrown. They are appended to one file per day named
            // yyyyMMdd.txt, and any error while writing that file is swallowed too.
            try
            {
                string Date = DateTime.Now.ToString("yyyyMMdd") + ".txt";
                string FilePath = Path.Combine(RestfulAPI_SimDatabase.SimulationDatabase.DebugLogPath, Date);

                string dividingLine = new('-', 50);
                string content = $"MqttClient ConnectAsync Fail. {ex.Message}{Environment.NewLine}" +
                                 $"{dividingLine}{Environment.NewLine}{Environment.NewLine}";

                File.AppendAllText(FilePath, $"{dividingLine}{Environment.NewLine}" +
                                             $"[{DateTime.Now:HH:mm:ss}] MQTT Client Event {content}");
            }
            catch
            {

            }
        }
    }

    public void Disconnect()
    {
        this.client.StopAsync(true);
    }

    private Task OnConnectedAsync(MqttClientConnectedEventArgs arg)
    {
        Log.Information("Mqtt client connected");
        return Task.CompletedTask;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs arg)
    {
        Log.Information($"Mqtt client disconnected: {arg.Exception}");
        return Task.CompletedTask;
    }

    private Task OnConnectingFailedAsync(ConnectingFailedEventArgs arg)
    {
        Log.Error("Mqtt client connecting failed: " + arg.Exception.Message);
        return Task.CompletedTask;
    }

    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        return Task.CompletedTask;
    }

    public async Task PublishMessageAsync(string topic, string payload)
    {
        // Before StartAsync has run, the message is dropped and only logged. After that it is
        // queued and sent once connected.
        if (client.IsStarted)
        {
            var message =
                new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .WithRetainFlag(false)
                    .Build();

            await client.EnqueueAsync(message);
        }
        else
        {
            Log.Error("Client is not started. Unable to publish message.");
        }
    }

    /// <summary>
    /// Accepts the server if the platform found no problem, or if the only problem is the chain and
    /// that chain builds to rootCa. Name mismatches and missing certificates are always rejected.
    /// </summary>
    private static bool ValidateServerCertificate(
        X509Certificate certificate,
        X509Chain serverChain,
        SslPolicyErrors errors,
        X509Certificate2 rootCa)
    {
        if (errors == SslPolicyErrors.None)
            return true;

        // Only chain errors may be resolved by the broker's own CA
        if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None || certificate == null)
            return false;

        // Only rootCa is a trust anchor here. The server's own chain elements go into ExtraStore
        // so intermediates it sent can be used to reach rootCa.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(rootCa);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (serverChain != null)
            foreach (var element in serverChain.ChainElements)
                chain.ChainPolicy.ExtraStore.Add(element.Certificate);

        // Build needs an X509Certificate2, so the handshake certificate is wrapped.
        return chain.Build(new X509Certificate2(certificate));
    }

    /// <summary>
    /// Returns [client certificate with private key, CA certificate]. The key must be an RSA PEM.
    /// </summary>
    private static X509Certificate2[] ConvertPemToCertificates(
        string pemCert,
        string pemKey,
        string pemCa)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(pemKey.ToCharArray());

        // Exporting to PFX and loading it again gives a certificate that keeps its own copy of the
        // key. The rsa instance is disposed when this method returns.
        var certificate = new X509Certificate2(
            new X509Certificate2(
                    Encoding.UTF8.GetBytes(pemCert)).
                CopyWithPrivateKey(rsa).
                Export(X509ContentType.Pfx));

        X509Certificate2[] certificates =
        [
            certificate,
            new X509Certificate2(Encoding.UTF8.GetBytes(pemCa)),
        ];

        return certificates;
    }
}
