using System.IO.Compression;
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using Newtonsoft.Json.Linq;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockDeploymentApp.Pages.SettingPage;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using UraniumUI.Material.Controls;

namespace SmartDock.Tests;

/// <summary>Firmware packages as the vendor ships them: "MODEL_VERSION.zip" holding version.json and one .bin per chip.</summary>
internal static class Firmware
{
    /// <summary>A DUD8385 package whose chips all carry the given version; returns the .zip's path.</summary>
    public static string Zip(string version)
    {
        var dir = Directory.CreateTempSubdirectory("fw-");
        File.WriteAllText(Path.Combine(dir.FullName, "version.json"),
            $"{{\"name\":\"DUD8385\",\"version\":\"{version}\",\"date\":\"2026-01-02\",\"desc\":\"\"}}");
        foreach (var chip in new[] { "M467", "VL108", "VL822Q8", "VL822Q7", "VL817Q7" })
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, $"{chip}_{version}.bin"), [.. Enumerable.Range(0, 50000).Select(i => (byte)(i * 7))]);
        }
        string zip = Path.Combine(Path.GetTempPath(), $"DUD8385_{version}.zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(dir.FullName, zip);
        dir.Delete(true);
        return zip;
    }

    private static int made;

    /// <summary>A version newer than every package made before in this run, so that the docks are not on the latest.</summary>
    public static string Next() => $"5.{Interlocked.Increment(ref made)}.0";
}

/// <summary>Two dock stand-ins at 127.0.0.61-62, bound through the SDK and online, for the firmware page.</summary>
public sealed class FirmwareDocks() : StandInDocks(61, 2);

public class FirmwarePageTests(FirmwareDocks docks) : IClassFixture<FirmwareDocks>
{
    private static IEnumerable<T> Views<T>(Element root) => ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>();

    private static FWUpgradeViewModel Vm(FWUpgradePage page) => (FWUpgradeViewModel)page.BindingContext;

    /// <summary>The popup of this type once shown (a popup is shown as a modal page).</summary>
    private static Task<T> PopupAsync<T>() where T : Popup => AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
        .SelectMany(p => ((IVisualTreeElement)p).GetVisualTreeDescendants()).OfType<T>().FirstOrDefault(), typeof(T).Name);

    /// <summary>The page's row of the newest task of this package, once its summary reads as given.</summary>
    private static Task<Grid> TaskRowAsync(FWUpgradePage page, string fwVersion, string status) => AppUi.UntilAsync(() =>
        Views<Grid>(page.FindByName<CollectionView>("TaskList")).FirstOrDefault(g => g.BindingContext is Task_of_FWUG t && t.FW_Version == fwVersion
            && g.Children.OfType<Label>().Any(l => l.Text == status)), $"the task of {fwVersion} to read {status}");

    /// <summary>The page, with a newer package added through it; returns the package's "MODEL_VERSION".</summary>
    private static async Task<(FWUpgradePage, string)> PageWithNewPackageAsync()
    {
        var page = await AppUi.GoToAsync<FWUpgradePage>("//FWUpgradePage");
        string version = Firmware.Next();
        AppUi.Answers.Enqueue(Firmware.Zip(version));
        await AppUi.ClickAsync(page.FindByName<Button>("btn_AddPackage"));
        await PacketRowAsync(page, version);
        return (page, "DUD8385_" + version);
    }

    /// <summary>One-click upgrade, silent mode off, of the docks, which are not on the newest package; done when both succeeded.</summary>
    private static async Task<(FWUpgradePage, string)> OneClickUpgradedAsync()
    {
        var (page, fwVersion) = await PageWithNewPackageAsync();
        await AppUi.ClickAsync(page.FindByName<Button>("btn_OneClickUpgrade"));
        var silent = await PopupAsync<SilentModeSelect>();
        await AppUi.Run(() => silent.FindByName<CheckBox>("Ckb_SilentModeOff").IsChecked = true);
        await AppUi.ClickAsync(silent.FindByName<Button>("btn_SilentOK"));
        await TaskRowAsync(page, fwVersion, "Succeeded(2)");
        return (page, fwVersion);
    }

    /// <summary>The row of a package on the page's package list, once shown.</summary>
    private static Task<Grid> PacketRowAsync(FWUpgradePage page, string version) => AppUi.UntilAsync(() =>
        Views<Grid>(page.FindByName<CollectionView>("PackageList")).FirstOrDefault(g => g.BindingContext is FW_Manage_UI_Packet p && p.Version == version),
        "the row of package " + version);

    /// <summary>Each tab of the firmware page lands on its Shell route (the page takes its view model's messages).</summary>
    [Fact]
    public async Task TabsLandOnTheirRoutes()
    {
        var tabs = new (string Button, Type Page)[]
        {
            ("btn_TabDevice", typeof(DevicesPage)), ("btn_TabDashboard", typeof(DashboardPage)),
            ("btn_TabSetting", typeof(SettingPage)), ("btn_TabOSD", typeof(OSDPage)),
        };
        foreach (var (button, type) in tabs)
        {
            var page = await AppUi.GoToAsync<FWUpgradePage>("//FWUpgradePage");
            await Task.Delay(200);
            await AppUi.ClickAsync(page.FindByName<Button>(button));
            await AppUi.UntilAsync(() => Shell.Current.CurrentPage?.GetType() == type ? "" : null, type.Name);
        }
    }

    /// <summary>
    /// A package .zip picked through Add lands in FW_File and on the list; its memo is written into
    /// its version.json; checked and deleted (confirmed), it leaves the folder and the list.
    /// </summary>
    [Fact]
    public async Task PackageAddedMemoSavedAndDeleted()
    {
        await AppUi.Started;
        var page = await AppUi.GoToAsync<FWUpgradePage>("//FWUpgradePage");
        string folder = Path.Combine(SimulationDatabase.DB_FWFile_Path, "DUD8385_4.9.0");

        AppUi.Answers.Enqueue(Firmware.Zip("4.9.0"));
        await AppUi.ClickAsync(page.FindByName<Button>("btn_AddPackage"));
        var row = await PacketRowAsync(page, "4.9.0");
        Assert.True(File.Exists(Path.Combine(folder, "M467_4.9.0.bin")));

        await AppUi.ClickAsync(row.Children.OfType<Button>().Single(b => b.Text == "Memo"));
        await AppUi.Run(() =>
        {
            var memo = row.Children.OfType<Entry>().Single();
            Assert.True(memo.IsVisible);
            memo.Text = "field test";
            memo.ReturnCommand.Execute(memo.ReturnCommandParameter);
        });
        Assert.Equal("field test", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "version.json")))["desc"]!);

        await AppUi.Run(() => row.Children.OfType<CheckBox>().Single().IsChecked = true);
        int from = AppUi.Output.Length;
        await AppUi.ClickAsync(page.FindByName<Button>("btn_DeletePackage"));
        await AppUi.UntilAsync(() => Views<Grid>(page.FindByName<CollectionView>("PackageList")).Any(g => g.BindingContext is FW_Manage_UI_Packet p && p.Version == "4.9.0") ? null : "", "the row gone");
        Assert.Contains("Alert:  | Delete DUD8385_4.9.0?", AppUi.Output[from..]);
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// One-click upgrade with silent mode off: both docks download the package, install it and report
    /// it; both rows end with the success word, the docks' stored versions change, and a view model
    /// made anew (as on the next start) reads the task back from the history.
    /// </summary>
    [Fact]
    public async Task OneClickUpgradesBothDocksAndTheHistoryComesBack()
    {
        var (page, fwVersion) = await OneClickUpgradedAsync();
        string version = fwVersion.Split('_')[1];
        var task = Vm(page).Task_FW_UpdatesShowOnUI.First(t => t.FW_Version == fwVersion);
        Assert.Equal([FW_Upgeade_UI.SuccessWord, FW_Upgeade_UI.SuccessWord], task.FW_Upgeade_UI_List.Select(r => r.Status));
        Assert.All(docks.Docks, d => Assert.Equal((version, version), (d.FirmwareMainVer, d.MCU_FWVersion)));

        var restarted = await AppUi.Run(() => new FWUpgradeViewModel());
        try
        {
            var saved = restarted.Task_FW_UpdatesShowOnUI.First(t => t.FW_Version == fwVersion);
            Assert.True(saved.isHistoryData);
            Assert.Equal("Succeeded(2)", saved.Status);
            Assert.Equal(docks.Docks.Select(d => d.Name).Order(), saved.FW_Upgeade_UI_List.Select(r => r.DeviceName).Order());
        }
        finally
        {
            await AppUi.Run(restarted.Dispose);
        }
    }

    /// <summary>A finished task's View opens its detail popup with one row per dock; Export CSV writes the history.</summary>
    [Fact]
    public async Task TaskDetailPopupAndHistoryCsv()
    {
        var (page, fwVersion) = await OneClickUpgradedAsync();
        var row = await TaskRowAsync(page, fwVersion, "Succeeded(2)");
        await AppUi.ClickAsync(row.Children.OfType<Button>().Single(b => b.Text == "View"));
        var detail = await PopupAsync<FWUDDetailPage>();
        var shown = await AppUi.UntilAsync(() => ((FWUDDetailViewModel)detail.BindingContext).FW_Upgeade_List_ShowOnUI is { Count: 2 } rows ? rows.ToList() : null, "the detail rows");
        Assert.All(shown, r => Assert.Equal((FW_Upgeade_UI.SuccessWord, fwVersion.Split('_')[1]), (r.Status, r.UpgradeVersion)));
        await detail.CloseAsync();

        string folder = Directory.CreateTempSubdirectory("fw-csv-").FullName;
        AppUi.Answers.Enqueue(folder);
        AppUi.Answers.Enqueue("history");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_ExportHistory"));
        string csv = Path.Combine(folder, "history.csv");
        await AppUi.UntilAsync(() => File.Exists(csv) ? "" : null, "the CSV");
        string[] lines = File.ReadAllLines(csv);
        Assert.Equal("\"Time\",\"FW Version\",\"Device Number\",\"Task Status\",\"Device Name\",\"Device Status\"", lines[0]);
        int at = Array.FindIndex(lines, l => l.Contains($"\"{fwVersion}\",\"2\",\"Succeeded(2)\""));
        Assert.True(at > 0, string.Join(Environment.NewLine, lines));
        Assert.All(lines[(at + 1)..(at + 3)], l => Assert.EndsWith($",\"{FW_Upgeade_UI.SuccessWord}\"", l));
    }

    /// <summary>
    /// Custom upgrade of one dock of the model to one version, silent mode on (as the popup starts):
    /// the dock fetches the package and waits while its host is linked; unplugged, it installs.
    /// </summary>
    [Fact]
    public async Task CustomUpgradeOfOneDockWaitsForItsHostToGo()
    {
        var (page, fwVersion) = await PageWithNewPackageAsync();
        var dock = docks.Docks[0];
        var other = docks.Docks[1].FirmwareMainVer;
        await AppUi.ClickAsync(page.FindByName<Button>("btn_CustomUpgrade"));
        await ChooseInCustomUpgradeAsync(fwVersion, dock);

        var task = await AppUi.UntilAsync(() => Vm(page).Task_FW_UpdatesShowOnUI.FirstOrDefault(t => t.FW_Version == fwVersion), "the task");
        var row = Assert.Single(task.FW_Upgeade_UI_List);
        Assert.Equal((dock.Name, true), (row.DeviceName, row.SilentMode));
        await AppUi.UntilAsync(() => row.Status == FW_Upgeade_UI.P2Word2 ? "" : null, "the dock waiting for its host to go");

        docks.Agents[0].Change(d => d["status"]!["dock"]!["link"] = 1);
        await TaskRowAsync(page, fwVersion, "Succeeded(1)");
        Assert.Equal(fwVersion.Split('_')[1], dock.FirmwareMainVer);
        Assert.Equal(other, docks.Docks[1].FirmwareMainVer);
        docks.Agents[0].Change(d => d["status"]!["dock"]!["link"] = 0);
    }

    /// <summary>In the custom upgrade popup: the package's version (the model is the one listed), the dock's box, Upgrade.</summary>
    private static async Task ChooseInCustomUpgradeAsync(string fwVersion, Dock dock)
    {
        var popup = await PopupAsync<CustomUpgrade>();
        var vm = (CustomUpgradeViewModel)popup.BindingContext;
        await AppUi.UntilAsync(() => vm.SelectModel == "DUD8385" ? "" : null, "the model preselected");
        AppUi.Answers.Enqueue(fwVersion.Replace("_", "\r\n"));
        await AppUi.Run(() => ((ICommand)Views<ButtonView>(popup).Select(b => b.GetValue(ButtonView.PressedCommandProperty))
            .Single(c => c == vm.SelectFirmwarePacketCommand)).Execute(null));
        await AppUi.UntilAsync(() => vm.SelectFirmwarePacket == fwVersion ? "" : null, "the version chosen");
        await AppUi.UntilAsync(() => Views<CheckBox>(popup).FirstOrDefault(c => c.BindingContext == dock), "the dock's row");
        // Previous on the first page stays there, rows and all.
        await AppUi.Run(() => ((IButton)Views<ImageButton>(popup).Single(b => b.Command == vm.PreviousPageCommand)).Clicked());
        var box = await AppUi.UntilAsync(() => Views<CheckBox>(popup).FirstOrDefault(c => c.BindingContext == dock), "the dock's row after Previous");
        await AppUi.Run(() => box.IsChecked = true);
        await AppUi.ClickAsync(Views<Button>(popup).Single(b => b.Command == vm.CustomUpgradeCommand));
    }

    /// <summary>POST /FirmwareUptoDate (Expo API) upgrades the docks as one-click does; /FirmwareUpdateStatus gives each dock's row.</summary>
    [Fact]
    public async Task ExpoApiUpgradesAndReportsTheStatus()
    {
        var (page, fwVersion) = await PageWithNewPackageAsync();
        using var client = TestApp.Client();
        bool expo = SimulationDatabase.ExpoAPIEnable;
        SimulationDatabase.ExpoAPIEnable = true;
        try
        {
            var answer = await client.PostAsync("/FirmwareUptoDate?silentMode=false", null);
            Assert.Equal("{\"result\":\"ok\"}", await answer.Content.ReadAsStringAsync());
            await TaskRowAsync(page, fwVersion, "Succeeded(2)");

            var status = JObject.Parse(await client.GetStringAsync("/FirmwareUpdateStatus"))["content"]!;
            foreach (var dock in docks.Docks)
            {
                var entry = status.Single(s => (string)s["id"]! == dock.Id);
                Assert.Equal((FW_Upgeade_UI.SuccessWord, 1f), ((string)entry["status"]!, (float)entry["progress"]!));
            }
        }
        finally
        {
            SimulationDatabase.ExpoAPIEnable = expo;
        }
    }

    /// <summary>
    /// A dock that takes the upgrade command and never reports: after the code's 40 s before a first
    /// report its row ends with the download timeout.
    /// </summary>
    [Fact]
    public async Task DockThatNeverReportsTimesOut()
    {
        using var agent = new DockAgent("127.0.0.63", Sdk.Community);
        var dock = Assert.Single(await Sdk.BindAsync(63, 63));
        try
        {
            File.WriteAllText(Path.Combine(agent.State, "firmware-update"), "none");
            var (page, fwVersion) = await PageWithNewPackageAsync();
            await AppUi.ClickAsync(page.FindByName<Button>("btn_CustomUpgrade"));
            await ChooseInCustomUpgradeAsync(fwVersion, dock);
            await TaskRowAsync(page, fwVersion, "Processing");
            await Task.Delay(TimeSpan.FromSeconds(40));
            await TaskRowAsync(page, fwVersion, "Timeout(1)");
            var row = Assert.Single(Vm(page).Task_FW_UpdatesShowOnUI.First(t => t.FW_Version == fwVersion).FW_Upgeade_UI_List);
            Assert.Equal((dock.Name, FW_Upgeade_UI.BeforeP1Timeout), (row.DeviceName, row.Status));
        }
        finally
        {
            await TestApp.Site.StartRemoveDevicesAsync([dock]);
        }
    }
}
