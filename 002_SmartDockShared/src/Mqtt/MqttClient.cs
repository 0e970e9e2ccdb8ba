using System.Net.Sockets;
using System.Security.Authentication;
using MQTTnet;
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
/// Wraps an MQTTnet client that reconnects every 5 s after a drop. Topics, certificates and the local
/// bind address are fixed at construction and applied when ConnectAsync runs.
/// </summary>
public class MqttClient : IDisposable
{
    private IList<string> subscribes { get; init; }
    public delegate void RecieveEventHandler(string topic, string payload);

    public MessageHandler MessageHandler { get; set; }
    public event RecieveEventHandler RecieveEventHandler1;

    private IMqttClient client { get; init; }
    // MQTTnet 5 has no managed client: while started, KeepConnectedAsync reconnects, subscribes
    // again and sends the queued messages.
    private bool started;
    private List<MqttTopicFilter> topicFilters = [];
    private System.Collections.Concurrent.ConcurrentQueue<MqttApplicationMessage> queue = new();
    private SemaphoreSlim queued = new(0);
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
        this.client = new MqttClientFactory().CreateMqttClient();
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
            this.Disconnect();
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
            var certs = RestfulAPI_Server.Utils.Certificate_Manager.ConvertPemToCertificates(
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
            client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;

            topicFilters =
                subscribes
                    .Select(s => new MqttTopicFilter
                    {
                        Topic = s
                    })
                    .ToList();
            // The filters are subscribed after every connect.
            started = true;
            _ = KeepConnectedAsync(clientOptions);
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
        started = false;
        this.client.DisconnectAsync();
    }

    private async Task KeepConnectedAsync(MqttClientOptions options)
    {
        while (started)
        {
            try
            {
                if (!client.IsConnected)
                {
                    await client.ConnectAsync(options);
                    if (topicFilters.Count > 0)
                        await client.SubscribeAsync(new MqttClientSubscribeOptions { TopicFilters = topicFilters });
                }
                // A message leaves the queue only once sent, so one cut off by a drop goes again.
                while (client.IsConnected && queue.TryPeek(out var message))
                {
                    await client.PublishAsync(message);
                    queue.TryDequeue(out _);
                }
                await queued.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                await OnConnectingFailedAsync(ex);
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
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

    private Task OnConnectingFailedAsync(Exception exception)
    {
        Log.Error("Mqtt client connecting failed: " + exception.Message);
        return Task.CompletedTask;
    }

    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        RecieveEventHandler1?.Invoke(arg.ApplicationMessage.Topic, arg.ApplicationMessage.ConvertPayloadToString());
        return Task.CompletedTask;
    }

    public async Task PublishMessageAsync(string topic, string payload)
    {
        // Before ConnectAsync has run, the message is dropped and only logged. After that it is
        // queued and sent once connected.
        if (started)
        {
            var message =
                new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .WithRetainFlag(false)
                    .Build();

            queue.Enqueue(message);
            queued.Release();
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
}
