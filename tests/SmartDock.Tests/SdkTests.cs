using System.Security.Authentication;
using Lextm.SharpSnmpLib;
using MQTTnet;
using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web.Services;
using RestfulAPI_SimDatabase;
using MQTTnet.Samples.Server;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using ZallaTia.Services;

namespace SmartDock.Tests;

/// <summary>What the tests do as the app does it: the licence's state, scans, reopening, a dock's MQTT client.</summary>
internal static class Sdk
{
    public const string Community = "sdk-test";

    /// <summary>The state a licence gives: its community strings and enabled models.</summary>
    public static void License()
    {
        // Both lists are replaced on every call, so a scan always starts from this licence state.
        SnmpManager.CommunityStrings = [new OctetString(Community)];
        DeviceModelHelper.Enable_Model = [DeviceModel.DUD8385];
    }

    public static async Task<string[]> ScanAsync(SnmpManager manager, int first, int last, string pin = "", List<DiscoveredDevice>? found = null)
    {
        License();
        // 127.0.0.first to 127.0.0.last; for example, 11 and 15 cover .11 to .15.
        var range = new Custom_IP { NetworkIdentifier = 127, NetworkPrefix = 0, Subnet = 0, HostID_Range_1 = first, HostID_Range_2 = last };
        var devices = await manager.DiscoverDevicesAsync(CancellationToken.None, range, pin);
        found?.AddRange(devices);
        // Sorted, so the comparisons do not depend on the order the scan returns.
        return [.. devices.Select(d => d.IPAddress.ToString()).Order()];
    }

    /// <summary>The dock's values as the scan read them, against what the dock holds.</summary>
    public static void AssertReadFrom(DockAgent dock, DeviceVariable variable)
    {
        // The dock holds the UUID with spaces, which are removed before parsing.
        Assert.Equal(Guid.Parse(dock[1].Replace(" ", "")), variable.UUID);
        Assert.Equal(dock[2], variable.Model);
        Assert.Equal(dock[14], variable.SerialNo);
        // Space-separated bytes on the dock become colon-separated upper case: "aa bb" reads as
        // "AA:BB".
        Assert.Equal(dock[7].Replace(' ', ':').ToUpperInvariant(), variable.MCUMACAddress);
    }

    /// <summary>The site as the SDK loads it when the app starts again on the same folder.</summary>
    public static async Task<Site> ReopenAsync()
    {
        // A separate SDK instance on the same folder, so only what was saved can show up.
        var sdk = new SmartDockSDK();
        await sdk.Initialize(TestApp.AppData);
        return sdk.DockNaviSite!;
    }

    /// <summary>An MQTT client, as a dock is, to the SDK's broker; it trusts only the broker's certificate.</summary>
    public static async Task<IMqttClient> ConnectAsync(string clientId, string? certPem = null, string? keyPem = null)
    {
        await TestApp.Broker;
        // The certificate hash equals the thumbprint, so only the broker's own certificate passes
        // validation.
        string broker = TestApp.Certificate.Thumbprint;
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(SmartDockSDK.Server_IP.ToString(), 8883)
            .WithClientId(clientId)
            .WithTlsOptions(o =>
            {
                o.UseTls();
                o.WithSslProtocols(SslProtocols.Tls12);
                o.WithCertificateValidationHandler(args => args.Certificate.GetCertHashString() == broker);
                if (certPem != null)
                {
                    o.WithClientCertificates([Certificate_Manager.ConvertPemToCertificates(certPem, keyPem!, certPem)[0]]);
                }
            })
            .Build();
        var client = new MqttClientFactory().CreateMqttClient();
        try
        {
            await client.ConnectAsync(options);
            return client;
        }
        catch
        {
            // A client that failed to connect is disposed before rethrowing, since the tests that
            // expect a refusal never receive it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Binds the dock stand-ins at 127.0.0.first-last as the app binds them (scan, clear flag, bind with
    /// MQTT intercepting locked, the REST records checked) and waits until they have come online by themselves.
    /// </summary>
    public static async Task<Dock[]> BindAsync(int first, int last)
    {
        await TestApp.Broker;
        var found = new List<DiscoveredDevice>();
        Assert.Equal(last - first + 1, (await ScanAsync(new SnmpManager(), first, last, found: found)).Length);
        var selected = found.Select(_ => true).ToList();
        // The clear flag is sent to the found devices before any of them is added.
        await TestApp.Site.SetClearFlagCmd([.. found], selected);
        Dock[] docks;
        // MQTT intercepting stays locked for the whole add and is unlocked in finally, even when
        // the add throws.
        await Server_Simple_Samples.LockMQTTInterceptingAsync();
        try
        {
            docks = (await TestApp.Site.StartAddDevicesAsync([.. found], selected, "")).Item1;
        }
        finally
        {
            await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
        }
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();
        // MQTTStatus false is the online state here; it turns true when the dock's client
        // disconnects.
        await UntilAsync(() => docks.All(d => d.MQTTStatus == false && d.Status.Ports.Count > 0), "the docks coming online");
        return [.. docks.OrderBy(d => d.IPAddress)];
    }

    /// <summary>Removes every stored dock, as the device page's Delete does, and stops the stand-ins.</summary>
    public static async Task UnbindAsync(IEnumerable<DockAgent> agents)
    {
        await TestApp.Site.StartRemoveDevicesAsync([.. TestApp.Site.Docks]);
        foreach (var agent in agents)
        {
            agent.Dispose();
        }
    }

    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        // The condition is checked before any delay, so one that already holds returns at once.
        // Checks repeat every 100 ms, and the wait fails after 20000 ms, about 200 checks.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 20000, "Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Dock stand-ins at 127.0.0.first and on, bound through the SDK and online for one test class; all
/// stored docks are removed and the stand-ins stopped after it.
/// </summary>
public abstract class StandInDocks(int first, int count) : IAsyncLifetime
{
    internal readonly DockAgent[] Agents = [.. Enumerable.Range(first, count).Select(n => new DockAgent("127.0.0." + n, Sdk.Community))];

    /// <summary>The bound docks, in address order.</summary>
    internal Dock[] Docks = [];

    public virtual async Task InitializeAsync()
    {
        Docks = await Sdk.BindAsync(first, first + count - 1);
    }

    public Task DisposeAsync() => Sdk.UnbindAsync(Agents);
}

/// <summary>Docks at 127.0.0.11-15 for the three scans; each dock is one reason to list it or not.</summary>
public sealed class DockSweep : IDisposable
{
    internal const string Pin = "1357";
    internal readonly DockAgent Plain = new("127.0.0.11", Sdk.Community);
    internal readonly DockAgent OtherCommunity = new("127.0.0.12", "other-brand");
    /// <summary>
    /// This model is not enabled by the licence, so the default scans leave it out.
    /// </summary>
    internal readonly DockAgent ModelNotEnabled = new("127.0.0.13", Sdk.Community, "DUD8070");
    internal readonly DockAgent ProvisionedSamePin = new("127.0.0.14", Sdk.Community);
    internal readonly DockAgent ProvisionedOtherPin = new("127.0.0.15", Sdk.Community);

    public DockSweep()
    {
        ProvisionedSamePin.Set(3, "integer 1");
        ProvisionedSamePin.Set(17, "string " + AESCBCDecryptor.Encrypt2(Pin));
        ProvisionedOtherPin.Set(3, "integer 1");
        ProvisionedOtherPin.Set(17, "string " + AESCBCDecryptor.Encrypt2("9999"));
    }

    public void Dispose()
    {
        foreach (var dock in new[] { Plain, OtherCommunity, ModelNotEnabled, ProvisionedSamePin, ProvisionedOtherPin })
        {
            dock.Dispose();
        }
    }
}

public class DiscoveryTests(DockSweep docks) : IClassFixture<DockSweep>
{
    [Fact]
    public async Task DefaultScanAsksWithTheLicenceCommunitiesAndKeepsEnabledModels()
    {
        var found = new List<DiscoveredDevice>();
        // .12 answers to another community and .13 has a disabled model; the PIN plays no part in
        // this scan.
        Assert.Equal(["127.0.0.11", "127.0.0.14", "127.0.0.15"], await Sdk.ScanAsync(new SnmpManager(), 11, 15, found: found));
        Sdk.AssertReadFrom(docks.Plain, found.Single(d => d.IPAddress.Equals(docks.Plain.Address)).Variable);
    }

    [Fact]
    public async Task DalratraScanLeavesOutProvisionedDocksWithAnotherPin()
    {
        var found = new List<DiscoveredDevice>();
        // .15 is left out for its other PIN; .12 and .13 are left out as in the default scan.
        Assert.Equal(["127.0.0.11", "127.0.0.14"], await Sdk.ScanAsync(new SnmpManager_Dalratra(), 11, 15, DockSweep.Pin, found));
        Sdk.AssertReadFrom(docks.Plain, found.Single(d => d.IPAddress.Equals(docks.Plain.Address)).Variable);
    }

    [Fact]
    public async Task OtsScanFindsDocksByTheV3DiscoveryWhateverTheirCommunity()
    {
        var found = new List<DiscoveredDevice>();
        // The v3 discovery also finds .12; .13 is still left out.
        Assert.Equal(["127.0.0.11", "127.0.0.12", "127.0.0.14", "127.0.0.15"], await Sdk.ScanAsync(new SnmpManager_OTS(), 11, 15, found: found));
        Sdk.AssertReadFrom(docks.OtherCommunity, found.Single(d => d.IPAddress.Equals(docks.OtherCommunity.Address)).Variable);
    }
}

/// <summary>
/// Docks at 127.0.0.21-23 scanned and bound as the PIN brand (Dalratra) binds them: clear flag,
/// then PIN, server URL and device key. The third dock refuses the server URL.
/// </summary>
public sealed class BoundDocks : IAsyncLifetime
{
    internal const string Pin = "2468";
    internal readonly DockAgent A = new("127.0.0.21", Sdk.Community);
    internal readonly DockAgent B = new("127.0.0.22", Sdk.Community);
    internal readonly DockAgent Refusing = new("127.0.0.23", Sdk.Community);
    internal Dock[] Added = [];
    internal Dictionary<Guid, Exception> Failed = [];
    internal Guid RefusingUuid;

    internal Dock DockA => Added.Single(d => d.IPAddress == "127.0.0.21");

    internal Dock DockB => Added.Single(d => d.IPAddress == "127.0.0.22");

    public async Task InitializeAsync()
    {
        await TestApp.Broker;
        var site = TestApp.Site;
        var found = new List<DiscoveredDevice>();
        // The PIN check is on only for this bind and switched off in finally.
        SimulationDatabase.PindToConnectCheck = true;
        try
        {
            Assert.Equal(3, (await Sdk.ScanAsync(new SnmpManager_Dalratra(), 21, 23, Pin, found)).Length);
            var selected = found.Select(_ => true).ToList();
            await site.SetClearFlagCmd([.. found], selected);
            // The UUID is taken now, because this dock will not appear among the added docks.
            RefusingUuid = found.Single(d => d.IPAddress.Equals(Refusing.Address)).Variable.UUID;
            // With 13 cleared, the add fails for this dock with "Failed to set ServerURL".
            Refusing.Set(13, null);
            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                (Added, Failed) = await site.StartAddDevicesAsync([.. found], selected, Pin);
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
            site.Check_Restful_and_Realm_Data_Correct();
            SimulationDatabase.Save_RestfulAPI_Endpoint();
        }
        finally
        {
            SimulationDatabase.PindToConnectCheck = false;
        }
        // The stand-ins come online by themselves; the tests start once they have reported.
        await Sdk.UntilAsync(() => DockA.MQTTStatus == false && DockB.MQTTStatus == false, "the bound docks coming online");
    }

    public Task DisposeAsync() => Sdk.UnbindAsync([A, B, Refusing]);
}

public class BoundDockTests(BoundDocks bound) : IClassFixture<BoundDocks>
{
    /// <summary>
    /// The payload lists two USB-A, one USB-C, one HDMI and one Ethernet entry. The status test
    /// expects them as three Usb ports, then a Display and an Ethernet port.
    /// </summary>
    private const string DockStatuses = "{\"Sender\":1,\"SessID\":\"1\",\"Ver\":1,\"Data\":[{\"Addr\":\"1\",\"MeshAddr\":101," +
        "\"Dock\":{\"Link\":0,\"PwrSt\":0,\"PwrButEn\":0},\"Usbas\":[1,4],\"Usbcs\":[{\"St\":5}],\"Eths\":[4],\"EthsStatus\":[2],\"Hdmis\":[{\"St\":1}]}]}";

    /// <summary>
    /// Matched by the mesh profile's UUID; Single throws if no record matches or more than one
    /// does.
    /// </summary>
    private static ZallaTia.Models.Dock_Restful_API Rest(Dock dock) => DocksService.Docks1.content.Single(d => d.bleMeshProfile.uuid == dock.UUID);

    private static ZallaTia.Models.MQTT_Certs Cert(Dock dock) => SitemqttcertsService.Sitemqttcertses.content.Single(c => c.entityID == Rest(dock).id);

    /// <summary>
    /// Matched by the uplink group in the command endpoint.
    /// </summary>
    private static ZallaTia.Models.Mqtt_Information Broker(Dock dock) => MqttinfoService.Mqttinfo1.content.Single(m => m.cmdEndpoint.Contains(dock.UplinkGroupID));

    [Fact]
    public void BindWritesPinServerUrlAndDeviceKeyIntoEachDockAndDropsOneThatRefuses()
    {
        Assert.Equal(["127.0.0.21", "127.0.0.22"], bound.Added.Select(d => d.IPAddress).Order());
        Assert.Equal($"https://{SmartDockSDK.Server_IP}:8000", bound.A[13]);
        Assert.Equal(Rest(bound.DockA).bleMeshProfile.deviceKey, bound.A[12]);
        Assert.Equal(BoundDocks.Pin, AESCBCDecryptor.Decrypt2(bound.A[17]));
        Assert.Equal("1", bound.A[16]);
        Assert.Equal((BoundDocks.Pin, "SiteID_DUD8385"), (bound.DockA.CertId, bound.DockA.SiteID));
        Assert.Equal($"{SimulationDatabase.MQTTTopicRoot}/sites/SiteID_DUD8385/uplinkgroups/{bound.DockA.UplinkGroupID}/dt", Broker(bound.DockA).dtEndpoint);
        Assert.Contains(DockconfsService.Dockconfses.content, c => c.dockID == Rest(bound.DockA).id);
        Assert.Contains(SitemqttcertsService.Sitemqttcertses.content, c => c.entityID == Rest(bound.DockA).id);

        Assert.Equal("Failed to set ServerURL", Assert.Single(bound.Failed, f => f.Key == bound.RefusingUuid).Value.Message);
        Assert.DoesNotContain(TestApp.Site.Docks, d => d.UUID == bound.RefusingUuid.ToString());
        Assert.DoesNotContain(DocksService.Docks1.content, d => d.bleMeshProfile.uuid == bound.RefusingUuid.ToString());
    }

    [Fact]
    public async Task DefaultScanLeavesOutADockBoundHereWhoseMqttIsUp()
    {
        // Restored in finally, so the dock is not left out of later scans.
        bound.A.Set(5, "integer 1");
        try
        {
            Assert.Equal(["127.0.0.22"], await Sdk.ScanAsync(new SnmpManager(), 21, 22));
        }
        finally
        {
            bound.A.Set(5, "integer 0");
        }
    }

    [Fact]
    public async Task DocksAreReloadedAfterReopeningAndRemovedWithTheirRestEntries()
    {
        // Compares the fields that must survive a reload from the saved site.
        var reopened = (await Sdk.ReopenAsync()).Docks.Single(d => d.Id == bound.DockA.Id);
        Assert.Equal((bound.DockA.UUID, bound.DockA.UplinkGroupID, bound.DockA.IPAddress, bound.DockA.CertId, bound.DockA.Status.Ports.Count),
            (reopened.UUID, reopened.UplinkGroupID, reopened.IPAddress, reopened.CertId, reopened.Status.Ports.Count));

        var restB = Rest(bound.DockB);
        await TestApp.Site.StartRemoveDevicesAsync([bound.DockB]);
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();

        Assert.DoesNotContain(DocksService.Docks1.content, d => d.id == restB.id);
        Assert.DoesNotContain(SitemqttcertsService.Sitemqttcertses.content, c => c.entityID == restB.id);
        Assert.DoesNotContain(MqttinfoService.Mqttinfo1.content, m => m.cmdEndpoint.Contains(restB.uplinkGroupID));
        Assert.DoesNotContain(DockconfsService.Dockconfses.content, c => c.dockID == restB.id);
        // Removing B must leave A's certificate in place.
        Assert.Contains(SitemqttcertsService.Sitemqttcertses.content, c => c.entityID == Rest(bound.DockA).id);
        Assert.Equal([bound.DockA.Id], (await Sdk.ReopenAsync()).Docks.Select(d => d.Id));
    }

    [Fact]
    public async Task BrokerTakesOnlySiteCertificatesAndDockStatusesUpdateTheDock()
    {
        var dock = bound.DockA;
        // Without a client certificate, the broker refuses the connection.
        await Assert.ThrowsAnyAsync<Exception>(() => Sdk.ConnectAsync("no-cert"));
        var (unknownPem, unknownKey, _, _, _) = Certificate_Manager.GeneratePemCertificates();
        // A certificate the site did not issue is refused too.
        await Assert.ThrowsAnyAsync<Exception>(() => Sdk.ConnectAsync("unknown-cert", unknownPem, unknownKey));

        using var client = await Sdk.ConnectAsync("dock-a", Cert(dock).certificatePem, Cert(dock).privateKey);
        await client.PublishStringAsync(Broker(dock).dtEndpoint + "/dockstatuses", DockStatuses);
        // The client ID is recorded when the status is taken in, so it shows the message has been
        // handled.
        await Sdk.UntilAsync(() => dock.MQTTClientID == "dock-a", "the dock's status");
        Assert.Equal((false, StatusState.InUse), (dock.MQTTStatus, dock.Status.State));
        Assert.Equal(
            [(PortType.Usb, true, false), (PortType.Usb, false, true), (PortType.Usb, true, true), (PortType.Display, true, false), (PortType.Ethernet, false, true)],
            dock.Status.Ports.Select(p => (p.PortType, p.IsConnected, p.IsEnabled)));
        Assert.Equal("CertFail", dock.Status.Ports.Single(p => p.PortType == PortType.Ethernet).SubType);

        await client.DisconnectAsync();
        // Disconnecting sets MQTTStatus to true, and the state follows as Offline.
        await Sdk.UntilAsync(() => dock.MQTTStatus == true, "the dock going offline");
        Assert.Equal(StatusState.Offline, dock.Status.State);
    }

    [Fact]
    public async Task ControlCommandReachesTheDocksSubscription()
    {
        var dock = bound.DockA;
        // Continuations run asynchronously, so the test does not resume on the MQTT client's
        // receive path. TrySetResult ignores any later message.
        var received = new TaskCompletionSource<(string Topic, string Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var client = await Sdk.ConnectAsync("dock-a-cmd", Cert(dock).certificatePem, Cert(dock).privateKey);
        client.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        // The subscription is in place before the command is sent, so the message cannot be
        // missed.
        await client.SubscribeAsync(Broker(dock).cmdEndpoint + "/#");

        const string command = "{\"docks\":[101],\"dock\":{\"pwrSt\":4}}";
        await SmartDockSDK.Instance.Set_Control_Dock(dock, command);

        // The command arrives unchanged under the dock's command endpoint; the wait is capped at
        // 30 s.
        Assert.Equal((Broker(dock).cmdEndpoint + "/dockstatuses", command), await received.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
