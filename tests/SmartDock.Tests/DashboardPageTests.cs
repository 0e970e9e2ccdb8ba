using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using RestfulAPI_Server.Utils;
using RestfulAPI_SimDatabase;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockShared.Models;
using SmartDockShared.Snmp;

namespace SmartDock.Tests;

/// <summary>
/// Five docks at 127.0.0.71-75, bound through the SDK; the stand-ins come online and report: two in
/// use (71 as it starts, with USB devices sensed on its ports; 72 with other ports connected), one
/// not in use, one powered off, and one gone from the network. 71 runs a package loaded on the
/// firmware page, newer than every package before it; the others run the stand-in's own chips.
/// </summary>
public sealed class DashboardDocks : IAsyncLifetime
{
    private readonly DockAgent[] agents = [.. Enumerable.Range(71, 5).Select(n => new DockAgent("127.0.0." + n, Sdk.Community))];

    private readonly string version = Firmware.Next();

    // Three devices on dock 71: USB-A 1 and 3 (2 is empty) and USB-C 1, as its port sense carries them.
    private const string PortSense = "{\"usbas\":[{\"vid\":1133,\"pid\":50475,\"cls\":3,\"mfg\":\"Logitech\",\"prd\":\"USB Receiver\"},null," +
        "{\"vid\":1921,\"pid\":21891,\"cls\":8,\"mfg\":\"SanDisk\",\"prd\":\"Ultra Fit\"}]," +
        "\"usbcs\":[{\"vid\":1921,\"pid\":21892,\"cls\":8,\"mfg\":\"SanDisk\",\"prd\":\"Extreme, \\\"Pro\\\"\"}]}";

    public async Task InitializeAsync()
    {
        // Dock 71's package is loaded on the firmware page before the dock reports its chips and USB devices.
        await AppUi.Started;
        var firmware = await AppUi.GoToAsync<FWUpgradePage>("//FWUpgradePage");
        AppUi.Answers.Enqueue(Firmware.Zip(version));
        await AppUi.ClickAsync(firmware.FindByName<Button>("btn_AddPackage"));
        await AppUi.UntilAsync(() => RestfulAPI_Server.Web.Services.FirmwareurlsService.Firmwareurls1.content.Any(p => p.version == version) ? "" : null, "the package loaded");
        await Sdk.UntilAsync(() => File.Exists(Path.Combine(agents[0].State, "dock.json")), "dock 71's state");
        agents[0].Change(dock =>
        {
            foreach (var chip in ((Newtonsoft.Json.Linq.JObject)dock["versions"]!).Properties())
            {
                chip.Value = version;
            }
            dock["status"]!["usbas"]![2] = 5;
            dock["portsense"] = Newtonsoft.Json.Linq.JObject.Parse(PortSense);
        });
        await Sdk.BindAsync(71, 75);

        // Port bit 0: connected, bit 2: enabled; dock link 1: no host, pwrSt bit 2: powered off.
        agents[1].Change(dock =>
        {
            var status = dock["status"]!;
            status["hdmis"]![0]!["st"] = 4;
            status["eths"]![0] = 4;
            status["audios"]![0] = 5;
        });
        agents[2].Change(dock => dock["status"]!["dock"]!["link"] = 1);
        agents[3].Change(dock => dock["status"]!["dock"]!["pwrSt"] = 4);
        agents[4].Dispose();

        // The brand (HasPortsense) has the broker take a dock's port sense.
        Assert.True(SimulationDatabase.PortSenseEnable);
        var dock71 = TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.71");

        string States() => string.Join(" ", TestApp.Site.Docks.OrderBy(d => d.IPAddress).Select(d => d.Status.GetStatusState()));
        await Sdk.UntilAsync(() => States() == "InUse InUse NotInUse PowerOff Offline" &&
            dock71.WifiAP?.Contains("SanDisk") == true &&
            TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.72").Status.Ports.Any(p => p.PortType == PortType.Audio && p.IsConnected), "the docks' reports");
    }

    public Task DisposeAsync() => Sdk.UnbindAsync(agents[..4]);
}

public class DashboardPageTests : IClassFixture<DashboardDocks>, IDisposable
{
    private static readonly DateTime March1 = new(2025, 3, 1), March31 = new(2025, 3, 31);

    // The firmware page's own history, put back after a statistics test.
    private string? savedHistory;

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = null;
        if (savedHistory != null)
        {
            File.WriteAllText(SimulationDatabase.DB_FWHistory_Path, savedHistory);
        }
    }

    /// <summary>The dashboard, reached through the device page's tab as a user goes there.</summary>
    private static async Task<DashboardPage> OpenAsync()
    {
        var home = await AppUi.GoToAsync<DevicesPage>("//Home");
        await Task.Delay(200);
        await AppUi.ClickAsync(home.FindByName<Button>("btn_TabDashboard"));
        return await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DashboardPage, "the dashboard");
    }

    private static Task<string> Text(Element page, string label, string expected) =>
        AppUi.UntilAsync(() => page.FindByName<Label>(label).Text == expected ? expected : null, $"{label} to read {expected}");

    /// <summary>Each colour's share, to a tenth, of the pixels of these colours that the canvas drew.</summary>
    private static async Task<string> SharesAsync(DashboardPage page, string canvas, params string[] colors)
    {
        var source = await AppUi.Run(() => (StreamImageSource)page.FindByName<SKCanvasView>(canvas).Source);
        if (source == null)
        {
            return "";
        }
        using var stream = await source.Stream(CancellationToken.None);
        using var bitmap = SKBitmap.Decode(stream);
        var counts = colors.Select(c => bitmap.Pixels.Count(p => p == SKColor.Parse(c))).ToArray();
        return string.Join(" ", counts.Select(c => Math.Round(c / (double)counts.Sum(), 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The current status: the pies show the docks' power and port states in their shares, the USB
    /// class legend names the sensed classes only, the count-down runs, and leaving stops it.
    /// </summary>
    [Fact]
    public async Task CurrentStatusChartsShowTheDocksStates()
    {
        var page = await OpenAsync();
        await AppUi.ClickAsync(page.FindByName<Button>("btn_CurrentStatus"));
        const string Blue = "#4472C7", Orange = "#ED7D31", Green = "#70AD47", Gray = "#A5A5A5";

        // Power {in use, not in use, off, offline} = {2, 1, 1, 1}.
        for (var waited = 0; await SharesAsync(page, "canvasView_PowerUseStatus", Blue, Orange, Green, Gray) != "0.4 0.2 0.2 0.2"; waited += 200)
        {
            Assert.True(waited < 5000, "the power chart");
            await Task.Delay(200);
        }
        // Ports {connected, not connected, offline, not controllable}.
        Assert.Equal("0.4 0.4 0.2 0", await SharesAsync(page, "canvasView_USB", Blue, Orange, Gray, Green));
        Assert.Equal("0.2 0.6 0.2 0", await SharesAsync(page, "canvasView_Display", Blue, Orange, Gray, Green));
        Assert.Equal("0.2 0.6 0.2 0", await SharesAsync(page, "canvasView_Audio", Blue, Orange, Gray, Green));
        Assert.Equal("0.2 0.6 0.2 0", await SharesAsync(page, "canvasView_Ethernet", Blue, Orange, Gray, Green));
        // USB classes: Mass Storage {USB-C 1, USB 1}, then HID {0, 1}.
        Assert.Equal("0.7 0.3", await SharesAsync(page, "canvasView_USBClass", Blue, Orange));

        string[] legend = await AppUi.Run(() => page.FindByName<FlexLayout>("lay_ClassLegend").Children.OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToArray());
        Assert.Equal(["Human Interface Device", "Mass Storage"], legend);

        var refresh = page.FindByName<Label>("lab_Refresh");
        string shown = await AppUi.Run(() => refresh.Text);
        await AppUi.UntilAsync(() => refresh.Text != shown ? "" : null, "the count-down");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_TabDevice"));
        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the device page");
        string left = await AppUi.Run(() => refresh.Text);
        await Task.Delay(1500);
        Assert.Equal(left, await AppUi.Run(() => refresh.Text));
    }

    /// <summary>
    /// The first firmware chart the dashboard draws as it opens splits the docks by the loaded
    /// package already, before its refresh.
    /// </summary>
    [Fact]
    public async Task FirmwareChartSplitsTheDocksAsThePageOpens()
    {
        var home = await AppUi.GoToAsync<DevicesPage>("//Home");
        await Task.Delay(200);
        var vm = (DevicesViewModel)home.BindingContext;
        var drawn = new TaskCompletionSource<float[]>();
        vm.PropertyChanged_FirmwareInfor += (_, _) => drawn.TrySetResult(vm.Values_FirmwareInfor);
        await AppUi.ClickAsync(home.FindByName<Button>("btn_TabDashboard"));
        float[] values = await drawn.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // {up to date, needs update, no package}: 71, then 72-75, whose chips match no package.
        Assert.Equal([1f, 4f, 0f], values);
    }

    /// <summary>
    /// The USB export writes one row per sensed device, fields quoted (ids kept as text), through
    /// either export button.
    /// </summary>
    [Fact]
    public async Task UsbExportHasOneRowPerSensedDevice()
    {
        var page = await OpenAsync();
        string folder = Directory.CreateTempSubdirectory("dashboard-usb-").FullName;
        AppUi.Answers.Enqueue(folder);
        AppUi.Answers.Enqueue("usb");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_ExportUSB"));
        string file = Path.Combine(folder, "usb.csv");
        await AppUi.UntilAsync(() => File.Exists(file) ? "" : null, file);
        string name = await AppUi.Run(() => TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.71").Name);

        Assert.Equal(
        [
            "\"Device Name\",\"Model\",\"Serial No.\",\"Port\",\"Vendor ID\",\"Product ID\",\"USB Class\",\"Vendor Name\",\"Product Name\"",
            $"\"{name}\",\"DUD8385\",\"SN000071\",\"USB 1\",\"'046D\",\"'C52B\",\"Human Interface Device\",\"Logitech\",\"USB Receiver\"",
            $"\"{name}\",\"DUD8385\",\"SN000071\",\"USB 3\",\"'0781\",\"'5583\",\"Mass Storage\",\"SanDisk\",\"Ultra Fit\"",
            $"\"{name}\",\"DUD8385\",\"SN000071\",\"USB-C 1\",\"'0781\",\"'5584\",\"Mass Storage\",\"SanDisk\",\"Extreme, \"\"Pro\"\"\"",
        ], File.ReadAllLines(file));

        AppUi.Answers.Enqueue(folder);
        AppUi.Answers.Enqueue("usb2");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_ExportUSB2"));
        await AppUi.UntilAsync(() => File.Exists(Path.Combine(folder, "usb2.csv")) ? "" : null, "usb2.csv");
        Assert.Equal(File.ReadAllLines(file), File.ReadAllLines(Path.Combine(folder, "usb2.csv")));
    }

    /// <summary>
    /// The statistics as a user opens them: the firmware history (as the firmware page saves it:
    /// Base64 of the AES-encrypted JSON task list) and Statistics.ini gone, then both dates picked.
    /// </summary>
    private async Task<DashboardPage> StatisticsAsync()
    {
        static object Upgrade(string time, string model, params string[] statuses) => new
        {
            Time = time,
            FW_Version = model + "_1.0.5",
            DeviceNumber = statuses.Length.ToString(),
            FW_Upgeade_UI_List = statuses.Select(status => new { FW_Version = model + "_1.0.5", Status = status }),
        };
        var history = new[]
        {
            Upgrade("2025-03-10 09:00:00", "DUD8390R1", FW_Upgeade_UI.SuccessWord, FW_Upgeade_UI.FailWord),
            Upgrade("2025-03-20 15:30:00", "DBD8400L1", FW_Upgeade_UI.SuccessWord),
            Upgrade("2025-05-02 10:00:00", "DUD8390R1", FW_Upgeade_UI.SuccessWord),
        };
        await AppUi.Started;
        savedHistory = File.ReadAllText(SimulationDatabase.DB_FWHistory_Path);
        File.WriteAllText(SimulationDatabase.DB_FWHistory_Path, Convert.ToBase64String(AES_ECB_Manager.Encrypt(JsonConvert.SerializeObject(history), AES_ECB_Manager.TheKey)));
        File.Delete(SimulationDatabase.DB_Statistics_Path);

        var page = await OpenAsync();
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Statistics"));
        await AppUi.Run(() =>
        {
            page.FindByName<DatePicker>("dp_StartDate").Date = March1;
            page.FindByName<DatePicker>("dp_EndDate").Date = March31;
        });
        await AppUi.ClickAsync(page.FindByName<Button>("btn_CalendarOK"));
        return page;
    }

    /// <summary>
    /// Two successful upgrades in the range (a failed one and one after it left out): the times per
    /// model in the popup, 300 s + 120 s saved, and the money that wage and energy give.
    /// </summary>
    [Fact]
    public async Task StatisticsCountUpgradesPerModelAndTheTimeSaved()
    {
        var page = await StatisticsAsync();
        await Text(page, "lab_StartDate", "2025/03/01");
        await Text(page, "lab_EndDate", "2025/03/31");
        await Text(page, "lab_FWUpdateTime", "Firmware upgrade 2 times");
        await Text(page, "lab_SavingHours", "Time saving 7 Minutes");
        await Text(page, "lab_EnergySaved", "Energy saved 1000 Kilowatt-hour");
        // 40 × 420 / 3600 + 0.35 × 1000
        await Text(page, "lab_MoneySaved", "Money saved 355 US dollar");

        await AppUi.ClickAsync(page.FindByName<Button>("btn_FWUpdateTimes"));
        var popup = await AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
            .SelectMany(p => p.GetVisualTreeDescendants()).OfType<FWUpdateTimesPopPage>().FirstOrDefault(), "the update times popup");
        string[] rows = await AppUi.Run(() => ((IVisualTreeElement)popup.FindByName<CollectionView>("FWUpdateTimesList")).GetVisualChildren()
            .OfType<Grid>().Select(row => string.Join(" ", row.Children.OfType<Label>().Select(label => label.Text))).ToArray());
        Assert.Equal(["1 DUD8390R1 1", "2 DBD8400L1 1"], rows);
        await AppUi.ClickAsync(popup.FindByName<Button>("btn_Close"));
        await AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack.Count == 0 ? "" : null, "the popup closed");
    }

    /// <summary>
    /// OK in the energy popup takes the typed wage and energy cost: money saved again, and both kept in
    /// Statistics.ini; on a machine whose culture writes decimals with a comma too.
    /// </summary>
    [Fact]
    public async Task EnergyPopupOkRecomputesTheMoneySaved()
    {
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
        var page = await StatisticsAsync();
        await Text(page, "lab_MoneySaved", "Money saved 355 US dollar");

        await AppUi.ClickAsync(page.FindByName<Button>("btn_EnergySavedInfo"));
        var popup = await AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
            .SelectMany(p => p.GetVisualTreeDescendants()).OfType<EnergySavedInfoPopPage>().FirstOrDefault(), "the energy popup");
        await AppUi.Run(() =>
        {
            popup.FindByName<Entry>("entry_ITWage").Text = "100";
            popup.FindByName<Entry>("entry_EnergyCost").Text = "0.5";
            ((IButton)popup.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Command == ((DevicesViewModel)page.BindingContext).MoneySavedOKCommand)).Clicked();
        });

        // 100 × 420 / 3600 + 0.5 × 1000
        await Text(page, "lab_MoneySaved", "Money saved 512 US dollar");
        Assert.Empty(Application.Current!.Windows[0].Navigation.ModalStack);
        var kept = JsonConvert.DeserializeObject<DockApp.Utils.StatisticsData>(File.ReadAllText(SimulationDatabase.DB_Statistics_Path));
        Assert.Equal(("2025/03/01", "2025/03/31", 100f, 0.5f), (kept.StartDate, kept.EndDate, kept.ITHourlyWage, kept.EnergyCostKH));
    }

    /// <summary>An end date before the start date: the code's alert, and no upgrade counted.</summary>
    [Fact]
    public async Task EndDateBeforeStartDateIsRefused()
    {
        var page = await StatisticsAsync();
        await Text(page, "lab_FWUpdateTime", "Firmware upgrade 2 times");
        int from = AppUi.Output.Length;

        await AppUi.Run(() => page.FindByName<DatePicker>("dp_EndDate").Date = new DateTime(2025, 2, 1));
        await AppUi.ClickAsync(page.FindByName<Button>("btn_CalendarOK"));

        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("The start date cannot be later than the end date.") ? "" : null, "the alert");
        await Text(page, "lab_FWUpdateTime", "Firmware upgrade - - times");
        await Text(page, "lab_MoneySaved", "Money saved - - US dollar");
        Assert.Empty(((DevicesViewModel)page.BindingContext).FWUpdateTimes);
    }
}
