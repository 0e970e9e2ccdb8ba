using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.Views.AddDevice;

namespace SmartDock.Tests;

/// <summary>
/// Three dock stand-ins at 10.213.13.101-103, on a veth pair the fixture makes and removes: the range
/// page's custom range keeps the server address's first octet (10 here), so 127.0.0.x can't be asked for.
/// </summary>
public sealed class ScannedDocks : IAsyncLifetime
{
    private const string Link = "sdtest13";
    internal DockAgent[] Agents = [];

    public async Task InitializeAsync()
    {
        await TestApp.Broker;
        Sdk.License();
        // The Welcome page's PIN check, as it leaves the state for a site with no app PIN.
        if (PinCheck.PinCheck1 == null)
        {
            await AppUi.Run(() => PinCheck.PinCheckProcess());
        }
        TestNet.Ip(false, "link", "del", Link);
        TestNet.Ip(true, "link", "add", Link, "type", "veth", "peer", "name", Link + "p");
        foreach (var n in new[] { 101, 102, 103 })
        {
            TestNet.Ip(true, "addr", "add", $"10.213.13.{n}/24", "dev", Link);
        }
        TestNet.Ip(true, "link", "set", Link + "p", "up");
        TestNet.Ip(true, "link", "set", Link, "up");
        Agents = [.. new[] { 101, 102, 103 }.Select(n => new DockAgent("10.213.13." + n, Sdk.Community))];
    }

    public async Task DisposeAsync()
    {
        await Sdk.UnbindAsync(Agents);
        TestNet.Ip(false, "link", "del", Link);
    }
}

public class AddDockPageTests(ScannedDocks docks) : IClassFixture<ScannedDocks>
{
    /// <summary>A control of the code-built IPRangePage, by the name its page gives it.</summary>
    private static T Field<T>(IPRangePage page, string name) =>
        (T)typeof(IPRangePage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;

    /// <summary>The ranges listed on the page, and each row's delete button.</summary>
    private static (string Text, Button Delete)[] Ranges(IPRangePage page) =>
        [.. page.GetVisualTreeDescendants().OfType<CollectionView>().Single().GetVisualTreeDescendants().OfType<Grid>()
            .Select(row => (row.Children.OfType<Label>().Single().Text, row.Children.OfType<Button>().Single()))];

    /// <summary>The device page's Add, then the range page, with the ranges earlier visits saved deleted unless kept.</summary>
    private static async Task<IPRangePage> OpenRangesAsync(bool keep = false)
    {
        var home = await AppUi.GoToAsync<DevicesPage>("//Home");
        await Task.Delay(200);
        await AppUi.ClickAsync(home.FindByName<Button>("btn_Add"));
        var ranges = await AppUi.UntilAsync(() => Shell.Current.CurrentPage as IPRangePage, "the range page");
        foreach (var (_, delete) in keep ? [] : await AppUi.Run(() => Ranges(ranges)))
        {
            await AppUi.ClickAsync(delete);
        }
        return ranges;
    }

    private static Task AddRangeAsync(IPRangePage page, string first, string last) => AppUi.Run(() =>
    {
        Field<Entry>(page, "Ety_IP_2").Text = "213";
        Field<Entry>(page, "Ety_Subnet").Text = "13";
        Field<Entry>(page, "Ety_HostID1").Text = first;
        Field<Entry>(page, "Ety_HostID2").Text = last;
        ((IButton)Field<ImageButton>(page, "Ibtn_CreatIP")).Clicked();
    });

    /// <summary>Only this range, then Next: the scanning page's found list, every found dock ticked.</summary>
    private static async Task<AutoScanningPage> ScanAsync(string first, string last, int found)
    {
        var ranges = await OpenRangesAsync();
        await AddRangeAsync(ranges, first, last);
        await AppUi.ClickAsync(Field<Button>(ranges, "NextStage"));

        var scan = await AppUi.UntilAsync(() => Shell.Current.CurrentPage as AutoScanningPage, "the scanning page");
        var scanned = await AppUi.UntilAsync(() => scan.GetVisualTreeDescendants().OfType<ScannedView>().SingleOrDefault(v => v.IsVisible), "the scan's end");
        Assert.Equal(found, await AppUi.Run(() => scanned.ScannedCount));
        await AppUi.ClickAsync(scan.FindByName<Button>("btn_NextStage"));
        var adding = scan.FindByName<AddingView>("Adding_View");
        var all = await AppUi.UntilAsync(() => adding.IsVisible ? adding.GetVisualTreeDescendants().OfType<CheckBox>().SingleOrDefault(c => c.AutomationId == "all_Selected") : null, "the found docks' table");
        await AppUi.Run(() => all.IsChecked = true);
        return scan;
    }

    private static string[] Rows(DevicesPage page) =>
        [.. ((IVisualTreeElement)page.FindByName<CollectionView>("DeviceList")).GetVisualChildren().OfType<Grid>()
            .Select(row => string.Join(" ", row.Children.OfType<Label>().Select(label => label.Text)))];

    /// <summary>
    /// Add, a custom range holding two stand-ins, Next: both are found; Next, all ticked, Done: both
    /// are bound over SNMP, the Shell is back at //Home, whose top bar counts them as they connect,
    /// and the list shows both online. A scan of all three then finds the third only: the two say
    /// over SNMP that they are connected to this broker.
    /// </summary>
    [Fact]
    public async Task ScanFindsAndBindsTheDocksInACustomRange()
    {
        var scan = await ScanAsync("101", "102", 2);

        await AppUi.ClickAsync(scan.FindByName<Button>("btn_NextStage"));
        // The device page is shown again; its Loaded starts the wait for the bound docks.
        var home = await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the device page");

        foreach (var agent in docks.Agents[..2])
        {
            // The bind's SNMP writes: server URL and device key (the PIN only where the brand binds with one).
            Assert.StartsWith($"https://{TestApp.ServerAddress}:", agent[13]);
            Assert.NotEqual("", agent[12]);
        }
        var topBar = home.FindByName<Label>("lab_TopProgress");
        await AppUi.UntilAsync(() => topBar.Text?.StartsWith("Bind") == true ? "" : null, "the top bar's Bind n/m");
        await AppUi.UntilAsync(() => topBar.Text == "Done" ? "" : null, "the top bar's Done");
        var rows = await AppUi.UntilAsync(() => Rows(home) is { Length: 2 } r && r.All(row => row.EndsWith("InUse")) ? r : null, "two docks online");
        Assert.Contains(rows, row => row.Contains("10.213.13.101"));
        Assert.Contains(rows, row => row.Contains("10.213.13.102"));

        await ScanAsync("101", "103", 1);
    }

    /// <summary>
    /// On the found list, Log writes each ticked dock's error log as CSV into the folder picked; Done with
    /// the licensed capacity below the stored plus found docks is refused with the code's alert, and
    /// nothing is bound.
    /// </summary>
    [Fact]
    public async Task FoundDocksExportTheirErrorLogsAndAnAddAboveCapacityIsRefused()
    {
        var scan = await ScanAsync("103", "103", 1);
        var log = scan.FindByName<Button>("btn_ErrorLog");
        Assert.True(await AppUi.Run(() => log.IsVisible));
        string folder = Directory.CreateTempSubdirectory("smartdock-errorlog-").FullName;
        AppUi.Answers.Enqueue(folder);
        await AppUi.ClickAsync(log);
        await AppUi.UntilAsync(() => log.IsVisible ? "" : null, "the export's end");
        string csv = Assert.Single(Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories));
        Assert.Equal("DUD8385_SN000103.csv", Path.GetFileName(csv));
        // The stand-in's three records, decoded.
        Assert.Equal(["Time stamp(ms),Error code,Module ID,Information", "1705095875,FW Boot Up,MAIN,0000",
            "1705095888,MQTT disconnect,NET,0001", "1705095904,Over Current,TPA626,0150"], File.ReadAllLines(csv));
        Directory.Delete(folder, true);

        int capacity = SimulationDatabase.Device_Capacity, stored = TestApp.Site.Docks.Count, from = AppUi.Output.Length;
        SimulationDatabase.Device_Capacity = stored;
        try
        {
            await AppUi.ClickAsync(scan.FindByName<Button>("btn_NextStage"));
            await AppUi.UntilAsync(() => AppUi.Output[from..].Contains($"Alert: Warning | Exceeded the device capacity. The licensed device capacity is {stored}.") ? "" : null, "the capacity alert");
        }
        finally
        {
            SimulationDatabase.Device_Capacity = capacity;
        }
        // An add would write the dock's clear flag (scalar 16) after a half-second fade.
        await Task.Delay(1500);
        Assert.Same(scan, await AppUi.Run(() => Shell.Current.CurrentPage));
        Assert.Equal(("0", ""), (docks.Agents[2][16], docks.Agents[2][13]));
        Assert.Equal(stored, TestApp.Site.Docks.Count);
    }

    /// <summary>
    /// The range page refuses a range that overlaps one listed, with the code's alert; the ranges that
    /// Next saved come back on the next visit, and one added but not scanned does not.
    /// </summary>
    [Fact]
    public async Task OverlappingRangeIsRefusedAndSavedRangesComeBack()
    {
        var ranges = await OpenRangesAsync();
        await AddRangeAsync(ranges, "110", "111");
        int from = AppUi.Output.Length;
        await AddRangeAsync(ranges, "111", "112");
        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("Alert:  | The IP ranges overlap: 10.213.13.110~111 and 10.213.13.111~112") ? "" : null, "the overlap alert");
        Assert.Equal(["10.213.13.110~111"], (await AppUi.Run(() => Ranges(ranges))).Select(r => r.Text));

        // Nothing answers there: the scan's retry alert is declined, which leads back to the range page.
        AppUi.Answers.Enqueue("Cancel");
        await AppUi.ClickAsync(Field<Button>(ranges, "NextStage"));
        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("Alert: Scan for docks | No dock was found. [Retry / Cancel] -> Cancel") ? "" : null, "the scan finding nothing");
        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as IPRangePage, "the range page again");
        await AddRangeAsync(ranges, "120", "121");
        await AppUi.ClickAsync(Field<Button>(ranges, "BackButton"));

        ranges = await OpenRangesAsync(keep: true);
        Assert.Equal(["10.213.13.110~111"], (await AppUi.Run(() => Ranges(ranges))).Select(r => r.Text));
        Assert.True(await AppUi.Run(() => Field<CheckBox>(ranges, "Ckb_CustomSelect").IsChecked));
    }
}
