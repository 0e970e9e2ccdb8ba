using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using RestfulAPI_Server.Web;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Utils;
using SmartDockShared.Snmp;

namespace SmartDock.Tests;

/// <summary>Docks at 127.0.0.121-123, bound through the SDK to the server's address and online.</summary>
public sealed class MovingDocks : IAsyncLifetime
{
    internal readonly DockAgent[] Agents = [.. Enumerable.Range(121, 3).Select(n => new DockAgent("127.0.0." + n, Sdk.Community))];

    public async Task InitializeAsync()
    {
        await TestApp.Broker;
        // The PIN the Welcome page loads (it is skipped here); the rebind scans and writes with it.
        PinCheck.PinCheck1 ??= new PinCheck { PinCode = "" };
        await BindHereAsync();
    }

    /// <summary>The stand-ins bound to the server's address now, as the bind does, once none is still online elsewhere.</summary>
    internal async Task BindHereAsync()
    {
        await Sdk.UntilAsync(() => TestApp.Site.Docks.All(d => d.MQTTStatus != false), "the docks dropping off");
        var found = new List<DiscoveredDevice>();
        Assert.Equal(3, (await Sdk.ScanAsync(new SnmpManager(), 121, 123, PinCheck.PinCheck1!.PinCode, found)).Length);
        var selected = found.Select(_ => true).ToList();
        await TestApp.Site.SetClearFlagCmd([.. found], selected);
        await Server_Simple_Samples.LockMQTTInterceptingAsync();
        try
        {
            await TestApp.Site.StartAddDevicesAsync([.. found], selected, PinCheck.PinCheck1.PinCode);
        }
        finally
        {
            await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
        }
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();
        await OnlineAsync();
    }

    internal Task OnlineAsync() => ServerAddressTests.UntilAsync(() => TestApp.Site.Docks.Count(d => d.MQTTStatus == false) == 3, "the docks online", 30);

    /// <summary>The server URL each stand-in holds.</summary>
    internal string[] ServerUrls => [.. Agents.Select(agent => agent[13])];

    public async Task DisposeAsync()
    {
        await TestApp.Site.StartRemoveDevicesAsync([.. TestApp.Site.Docks]);
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();
        foreach (var agent in Agents)
        {
            agent.Dispose();
        }
    }
}

/// <summary>
/// The server address changed by hand and by the network, recovery after the interface is lost, the
/// network diagnostic log and the rebind, from the device page. Each test leaves the server on the
/// run's own interface and address.
/// </summary>
public class ServerAddressTests(MovingDocks docks) : IClassFixture<MovingDocks>
{
    private static readonly string Here = $"https://{TestNet.Address}:8000";

    internal static async Task UntilAsync(Func<bool> condition, string what, int seconds)
    {
        for (var waited = 0; !await AppUi.Run(condition); waited += 200)
        {
            Assert.True(waited < seconds * 1000, "Timed out waiting for " + what + Environment.NewLine + AppUi.Output);
            await Task.Delay(200);
        }
    }

    private static async Task<DevicesPage> HomeAsync()
    {
        var page = await AppUi.GoToAsync<DevicesPage>("//Home");
        await Task.Delay(200);
        return page;
    }

    private static Task<T> PopupAsync<T>() where T : Popup => AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
        .SelectMany(page => page.GetVisualTreeDescendants()).OfType<T>().FirstOrDefault(), typeof(T).Name);

    private static Task ClosedAsync(Popup popup) => UntilAsync(() => !Application.Current!.Windows[0].Navigation.ModalStack
        .SelectMany(page => page.GetVisualTreeDescendants()).Contains(popup), popup.GetType().Name + " closing", 30);

    private static Task ClickIconAsync(DevicesPage page) => AppUi.Run(() => ((IButton)page.FindByName<ImageButton>("btn_ServerIcon")).Clicked());

    private static string Text(DevicesPage page, string label) => page.FindByName<Label>(label).Text ?? "";

    private static string RecoveryLog => File.ReadAllText(NetworkRecoveryLog.CurrentFilePath);

    private static string DiagnosticCsv => string.Concat(Directory.GetFiles(NetworkDiagnosticHelper.FolderPath, "NetworkDiagnostic_*.csv").Order().Select(File.ReadAllText));

    /// <summary>The run's interface as it was made (its address first), no ARP entries of ours, the server on it.</summary>
    private static async Task RestoreAsync()
    {
        TestNet.Ip(false, "neigh", "flush", "dev", TestNet.Interface, "nud", "permanent");
        TestNet.Ip(false, "addr", "del", TestNet.Moved + "/30", "dev", TestNet.Interface);
        TestNet.Ip(false, "addr", "add", TestNet.Address + "/24", "dev", TestNet.Interface);
        TestNet.Ip(false, "addr", "add", TestNet.Moved + "/30", "dev", TestNet.Interface);
        if (!RestfulAPI_ServerIP.ServerIP.Equals(TestNet.Address) || NetworkMonitor.TargetNICId != TestNet.Interface)
        {
            Assert.True((await ServerIPSwitcher.SwitchAsync(TestNet.Address, TestNet.Interface, $"{TestNet.Interface} ({TestNet.Address})")).Success);
        }
        await AppUi.Run(() => App.DeviceViewModel1.ServerIP = TestNet.Address.ToString());
    }

    /// <summary>
    /// The server icon's list, another interface ticked, OK: the REST server, broker and client move
    /// there, the rebind waits for the docks (its notice shows on the icon meanwhile), scans their
    /// subnet and writes the new address into them, and they come online on it.
    /// </summary>
    [Fact]
    public async Task ManualChangeMovesTheServicesAndRebindsTheDocks()
    {
        var page = await HomeAsync();
        try
        {
            await ClickIconAsync(page);
            var popup = await PopupAsync<ServerIPCangePopPage>();
            await Task.Delay(100);
            await AppUi.Run(() => popup.GetVisualTreeDescendants().OfType<CheckBox>()
                .Single(box => box.BindingContext is Custom_IP2 item && item.IPAddress.Equals(TestNet.Address2)).IsChecked = true);
            await AppUi.ClickAsync(popup.FindByName<Button>("GotoMainButton"));

            await UntilAsync(() => Text(page, "lab_ServerIP") == TestNet.Address2.ToString(), "the new server address", 30);
            Assert.Equal((TestNet.Address2, TestNet.Interface2), (RestfulAPI_ServerIP.ServerIP, NetworkMonitor.TargetNICId));
            using (var client = TestApp.Client())
            {
                Assert.True((await client.GetAsync("/Mqttinfo")).IsSuccessStatusCode);
            }

            await UntilAsync(() => Text(page, "lab_TopProgress").StartsWith("Wait "), "the rebind waiting for the docks", 30);
            await ClickIconAsync(page);
            var notice = await PopupAsync<RebindNoticePopPage>();
            Assert.True(await AppUi.Run(() => notice.FindByName<Label>("lab_WaitingConnect").IsVisible));
            await AppUi.ClickAsync(notice.FindByName<Button>("btn_RebindingOk"));
            await ClosedAsync(notice);

            await UntilAsync(() => Text(page, "lab_TopProgress") == "Done", "the rebind done", 120);
            Assert.All(docks.ServerUrls, url => Assert.Equal($"https://{TestNet.Address2}:8000", url));
            await docks.OnlineAsync();
        }
        finally
        {
            await RestoreAsync();
            await docks.BindHereAsync();
        }
    }

    /// <summary>
    /// The list with nothing chosen: OK gives the code's alert and moves nothing. With the address in
    /// use (ticked as the list opens): the services restart on it and nothing is rebound.
    /// </summary>
    [Fact]
    public async Task ManualChangeToNoneOrTheSameAddressRebindsNothing()
    {
        var page = await HomeAsync();
        int from = AppUi.Output.Length;
        await ClickIconAsync(page);
        var popup = await PopupAsync<ServerIPCangePopPage>();
        await AppUi.Run(() => popup.FindByName<CollectionView>("IPListV4").SelectedItem = null);
        await AppUi.ClickAsync(popup.FindByName<Button>("GotoMainButton"));
        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("Alert:  | Please select a network interface. [OK] -> OK") ? "" : null, "the alert");
        Assert.Equal(TestNet.Address, RestfulAPI_ServerIP.ServerIP);

        int log = RecoveryLog.Length;
        await ClickIconAsync(page);
        popup = await PopupAsync<ServerIPCangePopPage>();
        Assert.True(await AppUi.Run(() => popup.GetVisualTreeDescendants().OfType<CheckBox>()
            .Single(box => ((Custom_IP2)box.BindingContext).IPAddress.Equals(TestNet.Address)).IsChecked));
        await AppUi.ClickAsync(popup.FindByName<Button>("GotoMainButton"));
        await ClosedAsync(popup);

        await UntilAsync(() => RecoveryLog[log..].Contains("Result=ManualNoRebind"), "the end of the manual change", 10);
        Assert.Contains($"The address did not change ({TestNet.Address})", RecoveryLog[log..]);
        Assert.Equal(TestNet.Address, RestfulAPI_ServerIP.ServerIP);
        Assert.All(docks.ServerUrls, url => Assert.Equal(Here, url));
        await docks.OnlineAsync();
    }

    /// <summary>
    /// The interface's address changes to a network where no dock answers ARP: the services move
    /// there quietly, a toast says the docks stayed, nothing is rebound; back on their network, the
    /// docks reconnect by themselves.
    /// </summary>
    [Fact]
    public async Task HostAddressChangeWithNoDockThereMovesQuietlyWithAToast()
    {
        var page = await HomeAsync();
        int from = AppUi.Output.Length;
        try
        {
            TestNet.Ip(true, "addr", "del", TestNet.Address + "/24", "dev", TestNet.Interface);

            await UntilAsync(() => AppUi.Output[from..].Contains("Toast"), "the toast", 60);
            Assert.Contains("Toast (Long): The devices were left on the previous network.", AppUi.Output[from..]);
            Assert.DoesNotContain("Alert:", AppUi.Output[from..]);
            Assert.Equal(TestNet.Moved, RestfulAPI_ServerIP.ServerIP);
            Assert.Equal(TestNet.Moved.ToString(), await AppUi.Run(() => Text(page, "lab_ServerIP")));
            Assert.All(docks.ServerUrls, url => Assert.Equal(Here, url));
        }
        finally
        {
            await RestoreAsync();
        }
        await docks.OnlineAsync();
    }

    /// <summary>
    /// The interface's address changes to a network where the docks answer ARP: the device page asks;
    /// Run now moves the services and starts the rebind; Skip rebinding in its notice stops it, and
    /// the docks keep their address.
    /// </summary>
    [Fact]
    public async Task HostAddressChangeWithTheDocksThereAsksThenRebindsUntilSkipped()
    {
        var page = await HomeAsync();
        try
        {
            foreach (var dock in TestApp.Site.Docks.ToList())
            {
                TestNet.Ip(true, "neigh", "replace", dock.IPAddress, "lladdr", dock.EthernetMAC, "dev", TestNet.Interface, "nud", "permanent");
            }
            TestNet.Ip(true, "addr", "del", TestNet.Address + "/24", "dev", TestNet.Interface);

            var question = await PopupAsync<ServerIPAutoChangePopPage>();
            Assert.Equal($"The server IP changed from {TestNet.Address} to {TestNet.Moved}.", await AppUi.Run(() => question.FindByName<Label>("lab_Detected").Text));
            await AppUi.ClickAsync(question.FindByName<Button>("btn_RunNow"));

            await UntilAsync(() => Text(page, "lab_TopProgress").StartsWith("Wait "), "the rebind waiting for the docks", 30);
            Assert.Equal(TestNet.Moved, RestfulAPI_ServerIP.ServerIP);
            Assert.Equal(TestNet.Moved.ToString(), await AppUi.Run(() => Text(page, "lab_ServerIP")));
            await ClickIconAsync(page);
            var notice = await PopupAsync<RebindNoticePopPage>();
            await AppUi.ClickAsync(notice.FindByName<Button>("btn_SkipRebinding"));
            await ClosedAsync(notice);
            await UntilAsync(() => Text(page, "lab_TopProgress") == "Incomplete", "the rebind stopped", 10);
            Assert.All(docks.ServerUrls, url => Assert.Equal(Here, url));
        }
        finally
        {
            await RestoreAsync();
        }
        await docks.OnlineAsync();
    }

    /// <summary>
    /// The interface loses its address: the status line counts down, the recovery searches, and when
    /// the same address comes back it is found as the original card; the services restart on it with
    /// no rebind, and the docks come back by themselves.
    /// </summary>
    [Fact]
    public async Task LostInterfaceThatComesBackIsFoundAgain()
    {
        var page = await HomeAsync();
        int log = RecoveryLog.Length;
        try
        {
            TestNet.Ip(true, "addr", "flush", "dev", TestNet.Interface, "scope", "global");
            await UntilAsync(() => Text(page, "lab_NetStatus").StartsWith("Waiting "), "the countdown", 30);
            await UntilAsync(() => page.FindByName<Label>("lab_NetStatus") is { IsVisible: true, Text: var text } && (text == "Searching..." || text.StartsWith("Detecting ")), "the search", 15);

            TestNet.Ip(true, "addr", "add", TestNet.Address + "/24", "dev", TestNet.Interface);
            await UntilAsync(() => RecoveryLog[log..].Contains("Result=Recovered"), "the recovery", 60);
            Assert.Contains($"is the original card with the recorded address {TestNet.Address}. Rebind needed=False.", RecoveryLog[log..]);
            await UntilAsync(() => Text(page, "lab_TopProgress") == "Done" && !page.FindByName<Label>("lab_NetStatus").IsVisible, "the services restarted", 30);
            Assert.Equal(TestNet.Address, RestfulAPI_ServerIP.ServerIP);
        }
        finally
        {
            await RestoreAsync();
        }
        await docks.OnlineAsync();
        Assert.All(docks.ServerUrls, url => Assert.Equal(Here, url));
    }

    /// <summary>
    /// Rebind on the device page with one dock holding a stale server URL and one dock gone: after
    /// the wait and the question, the stale one is found and rewritten; the gone one stays offline,
    /// and 20 s later the network diagnostic log checks it, with the REST requests it made before.
    /// </summary>
    [Fact]
    public async Task RebindRewritesStaleDocksAndDiagnosesTheOnesThatStayOffline()
    {
        DockAgent? gone = new DockAgent("127.0.0.124", Sdk.Community);
        var found = new List<DiscoveredDevice>();
        Assert.Single(await Sdk.ScanAsync(new SnmpManager(), 124, 124, PinCheck.PinCheck1!.PinCode, found));
        await TestApp.Site.SetClearFlagCmd([.. found], [true]);
        await Server_Simple_Samples.LockMQTTInterceptingAsync();
        SmartDockShared.Models.Dock dock;
        try
        {
            dock = (await TestApp.Site.StartAddDevicesAsync([.. found], [true], PinCheck.PinCheck1.PinCode)).Item1.Single();
        }
        finally
        {
            await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
        }
        try
        {
            await UntilAsync(() => dock.MQTTStatus == false, "the fourth dock online", 30);
            gone.Dispose();
            gone = null;
            docks.Agents[0].Set(13, "string https://127.0.0.129:8000");
            await UntilAsync(() => TestApp.Site.Docks.Count(d => d.MQTTStatus == true) == 2, "two docks offline", 30);

            var page = await HomeAsync();
            int from = AppUi.Output.Length;
            AppUi.Answers.Enqueue("OK");
            await AppUi.ClickAsync(page.FindByName<Button>("btn_Rebind"));
            await UntilAsync(() => docks.Agents[0][13] == Here, "the stale dock rewritten", 90);
            Assert.Contains("Alert:  | Some devices are offline. Rebind them now? [Cancel / OK] -> OK", AppUi.Output[from..]);
            await docks.OnlineAsync();
            Assert.Contains("127.0.0.124,REST Request Received,/Docks,", DiagnosticCsv);

            int mark = DiagnosticCsv.Length;
            await UntilAsync(() => DiagnosticCsv[mark..].Contains("127.0.0.124,Return Path (device to APP),\"REST OK at"), "the diagnostic of the gone dock", 60);
            Assert.Contains("-,Disconnected Device Count,1,", DiagnosticCsv[mark..]);
        }
        finally
        {
            gone?.Dispose();
            await TestApp.Site.StartRemoveDevicesAsync([dock]);
            TestApp.Site.Check_Restful_and_Realm_Data_Correct();
        }
    }
}
