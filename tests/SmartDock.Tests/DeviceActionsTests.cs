using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using RestfulAPI_Server.Web.Services;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;

namespace SmartDock.Tests;

/// <summary>
/// Five docks at 127.0.0.111-115, bound through the SDK and stored; they come online by themselves,
/// then 114 is reset, so it stays stored but offline.
/// </summary>
public sealed class ActionDocks() : StandInDocks(111, 5)
{
    /// <summary>
    /// Single fails once the dock is gone from the store, as 115 is after the delete test.
    /// </summary>
    internal static Dock Dock(int n) => TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0." + n);

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // The reset through the SDK takes 114 offline but leaves it stored.
        await SmartDockSDK.Instance.Set_One_Device_Reset(Dock(114));
        // MQTTStatus true marks a dock offline here; /dockscombo reports it as isDockOffline
        // "True".
        await Sdk.UntilAsync(() => Dock(114).MQTTStatus == true, "dock 114 offline");
    }
}

public class DeviceActionsTests(ActionDocks docks) : IClassFixture<ActionDocks>
{
    /// <summary>
    /// The list's visual children hold one Grid per dock row.
    /// </summary>
    private static Grid[] Rows(DevicesPage page) =>
        [.. ((IVisualTreeElement)page.FindByName<CollectionView>("DeviceList")).GetVisualChildren().OfType<Grid>()];

    private static Dock Dock(int n) => ActionDocks.Dock(n);

    private static DockPortStatus UsbA1(int n) => Dock(n).Status.Ports.First(p => p.PortType == PortType.Usb && p.SubType == "A");

    /// <summary>The device page with every stored dock listed, the rows' boxes ticked for the given docks only.</summary>
    private static async Task<DevicesPage> HomeAsync(params int[] selected)
    {
        var page = await AppUi.GoToAsync<DevicesPage>("//Home");
        // Waits until every stored dock has a row, or some boxes would keep an earlier state.
        await AppUi.UntilAsync(() => Rows(page).Length == TestApp.Site.Docks.Count ? "" : null, "every dock listed");
        await AppUi.Run(() =>
        {
            foreach (var row in Rows(page))
            {
                // Every row is set: ticked for the given docks, unticked otherwise, so no
                // arguments clears the selection.
                row.Children.OfType<CheckBox>().Single().IsChecked = selected.Any(n => ((Dock)row.BindingContext).IPAddress == "127.0.0." + n);
            }
        });
        // The ticks reach each dock's BeSelectedToDelete; waiting keeps the next click from seeing
        // an older selection.
        await Sdk.UntilAsync(() => TestApp.Site.Docks.All(d => d.BeSelectedToDelete == selected.Any(n => d.IPAddress == "127.0.0." + n)), "the selection");
        return page;
    }

    /// <summary>The error log a stand-in serves over SNMP (STATE/errorlog, one 16-hex-digit record a line).</summary>
    private static void ErrorLog(DockAgent agent, params string[] records) => File.WriteAllLines(Path.Combine(agent.State, "errorlog"), records);

    private static Task<T> PopupAsync<T>() where T : Element =>
        AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
            .SelectMany(p => p.GetVisualTreeDescendants()).OfType<T>().FirstOrDefault(), typeof(T).Name);

    private static Task NoPopupAsync() =>
        AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack.Count == 0 ? "" : null, "the popup closed");

    private static async Task TapAsync(ImageButton button)
    {
        // Tapped only once enabled, as a user can.
        await AppUi.UntilAsync(() => button.IsEnabled ? "" : null, button.StyleId + " ready");
        await AppUi.Run(() => ((IButton)button).Clicked());
    }

    /// <summary>
    /// The port's and the power's state show in the icon's file name.
    /// </summary>
    private static Task IconAsync(ImageButton button, string file) =>
        AppUi.UntilAsync(() => (button.Source as FileImageSource)?.File == file ? "" : null, $"{button.StyleId} to show {file}");

    /// <summary>
    /// A tapped row opens the detail popup: the dock's component versions and the USB device its
    /// stand-in sensed; a port and the power switched from their icons, the stand-in changes and the
    /// icons follow; rename; Close ends the view model's wait.
    /// </summary>
    [Fact]
    public async Task DetailPopupShowsVersionsSwitchesPortsAndPowerAndRenames()
    {
        // A device put on 111's second USB-C port: the stand-in reports its port sense again.
        docks.Agents[0].Change(dock => dock["portsense"] = Newtonsoft.Json.Linq.JObject.Parse(
            "{\"usbcs\":[null,{\"vid\":1133,\"pid\":2093,\"cls\":14,\"mfg\":\"Logitech\",\"prd\":\"Webcam\"}]}"));
        // Waits for the new port sense to reach the app before the popup reads it.
        await Sdk.UntilAsync(() => Dock(111).WifiAP?.Contains("Webcam") == true, "111's port sense");
        var page = await HomeAsync();
        await AppUi.Run(() =>
        {
            var tap = Rows(page).Single(row => ((Dock)row.BindingContext).IPAddress == "127.0.0.111").GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            tap.Command.Execute(tap.CommandParameter);
        });
        var popup = await PopupAsync<DeviceDetailPopPage>();
        var versions = await AppUi.Run(() => new[] { "lab_MCUVersion", "lab_PDVersion", "lab_USBHub1Version", "lab_USBHub3Version" }.Select(name => popup.FindByName<Label>(name).Text).ToArray());
        // The MCU version is a fixed value; the others are compared with what the dock reports.
        Assert.Equal(["4.1.2", Dock(111).PD_FWVersion, Dock(111).USBHub1_FWVersion, Dock(111).USBHub3_FWVersion], versions);
        var sensed = popup.FindByName<CollectionView>("PortSenseList");
        Assert.True(await AppUi.Run(() => sensed.IsVisible));
        // The Webcam's vid 1133 and pid 2093 show as hex 046D and 082D, class 14 as Video.
        Assert.Equal(["USB-C 2 046D 082D Video Logitech; Webcam"], await AppUi.Run(() => ((IVisualTreeElement)sensed).GetVisualChildren().OfType<Grid>()
            .Select(row => string.Join(" ", row.Children.OfType<Label>().Select(label => label.Text))).ToArray()));

        var usbA1 = popup.FindByName<ImageButton>("btn_USBA1");
        await IconAsync(usbA1, "img_usb_actived.png");
        await TapAsync(usbA1);
        // Each tap flips the port; the icon and the dock's own port state both follow.
        await IconAsync(usbA1, "img_usb_disabled.png");
        Assert.False(UsbA1(111).IsEnabled);
        await TapAsync(usbA1);
        await IconAsync(usbA1, "img_usb_actived.png");

        var power = popup.FindByName<ImageButton>("btn_Power");
        await TapAsync(power);
        // Powered off shows img_enable.png, powered on img_enable_actived.png.
        await IconAsync(power, "img_enable.png");
        Assert.Equal(StatusState.PowerOff, Dock(111).Status.State);
        await TapAsync(power);
        await IconAsync(power, "img_enable_actived.png");

        // The new name is the answer to the rename prompt.
        AppUi.Answers.Enqueue("Front Desk");
        await AppUi.ClickAsync(popup.FindByName<Button>("btn_Rename"));
        await AppUi.UntilAsync(() => popup.FindByName<Label>("lab_DeviceName").Text == "Front Desk" ? "" : null, "the new name");
        Assert.Equal("Front Desk", Dock(111).Name);

        await AppUi.ClickAsync(popup.FindByName<Button>("btn_Close"));
        await NoPopupAsync();
        // The view model waits on this private field while the popup shows; Close must complete it
        // within 10 s.
        var wait = (TaskCompletionSource<List<bool>>)typeof(DevicesViewModel).GetField("_popupClosedTcs2", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page.BindingContext)!;
        await wait.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Batch control with nothing selected gives the code's alert. With two online docks and an
    /// offline one selected, the popup counts two; left at "Power on", USB off reaches both and they
    /// stay powered on; "Power off", after the in-use question, powers them off with USB on; the
    /// command ends (its button back) each time, so it runs again, powering them back on.
    /// </summary>
    [Fact]
    public async Task BatchControlSwitchesTheSelectedOnlineDocksAndRunsAgain()
    {
        var page = await HomeAsync();
        var batch = page.FindByName<Button>("btn_BatchControl");
        // Only output after this point is searched for the no-selection alert.
        int from = AppUi.Output.Length;
        await AppUi.ClickAsync(batch);
        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("Alert:  | Please select at least one device.") ? "" : null, "the no-selection alert");

        // 114 is offline, so the popup counts only 112 and 113.
        await HomeAsync(112, 113, 114);
        // Each round opens a fresh popup at USB on and power on; a tap on USB_Ctl or Power_Ctl
        // flips that one.
        foreach (var (usbOn, powerOn) in new[] { (false, true), (true, false), (true, true) })
        {
            await AppUi.UntilAsync(() => batch.IsEnabled ? "" : null, "the batch button enabled");
            await AppUi.ClickAsync(batch);
            var popup = await PopupAsync<BatchControlPage>();
            Assert.Equal("Selected: 2 devices.", await AppUi.Run(() => popup.FindByName<Label>("lab_SubTitle").Text));
            if (!usbOn)
            {
                await AppUi.Run(() => ((IButton)popup.FindByName<ImageButton>("USB_Ctl")).Clicked());
            }
            if (!powerOn)
            {
                await AppUi.Run(() => ((IButton)popup.FindByName<ImageButton>("Power_Ctl")).Clicked());
                // Powering off in-use docks asks first; "OK" goes on.
                AppUi.Answers.Enqueue("OK");
            }
            from = AppUi.Output.Length;
            await AppUi.ClickAsync(popup.FindByName<Button>("btn_BatchConfirm"));
            await NoPopupAsync();
            await Sdk.UntilAsync(() => new[] { 112, 113 }.All(n => Dock(n).Status.Ports.Where(p => p.PortType == PortType.Usb).All(p => p.IsEnabled == usbOn)
                && (Dock(n).Status.State != StatusState.PowerOff) == powerOn), $"USB {(usbOn ? "on" : "off")}, power {(powerOn ? "on" : "off")}");
            // The in-use question shows exactly when powering off.
            Assert.Equal(!powerOn, AppUi.Output[from..].Contains("Alert: In Use Device PowerOff Alert"));
        }
        // The last round must end the command too; the empty HomeAsync clears the selection for
        // other tests.
        await AppUi.UntilAsync(() => batch.IsEnabled ? "" : null, "the batch command ended");
        await HomeAsync();
    }

    /// <summary>
    /// Delete asks first: Cancel keeps the dock; OK removes it from the store and its REST records,
    /// and the reset clears the stand-in's binding.
    /// </summary>
    [Fact]
    public async Task DeleteAsksThenRemovesTheDockAndResetsIt()
    {
        var dock = Dock(115);
        var page = await HomeAsync(115);
        // The first delete is answered Cancel.
        AppUi.Answers.Enqueue("Cancel");
        int from = AppUi.Output.Length;
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Delete"));
        await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("-> Cancel") ? "" : null, "the delete question");
        // The button comes back when the command ends, so the next click starts a new delete.
        await AppUi.UntilAsync(() => page.FindByName<Button>("btn_Delete").IsEnabled ? "" : null, "the delete command ended");
        Assert.Contains(dock, TestApp.Site.Docks);

        await AppUi.ClickAsync(page.FindByName<Button>("btn_Delete"));
        await Sdk.UntilAsync(() => !TestApp.Site.Docks.Contains(dock), "the dock removed");
        // Done when no REST record still names the dock's UUID.
        await AppUi.UntilAsync(() => DocksService.Docks1.content.Any(d => d.bleMeshProfile?.uuid == dock.UUID) ? null : "", "its REST record purged");
        await Sdk.UntilAsync(() => docks.Agents[4][13] == "", "the stand-in reset");
    }

    /// <summary>Export CSV: a folder, then a file name, then one row per stored dock.</summary>
    [Fact]
    public async Task ExportCsvWritesOneRowPerDock()
    {
        var page = await HomeAsync();
        var folder = Directory.CreateTempSubdirectory("smartdock-csv-").FullName;
        AppUi.Answers.Enqueue(folder);
        AppUi.Answers.Enqueue("docks");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_ExportCSV"));
        var file = Path.Combine(folder, "docks.csv");
        await AppUi.UntilAsync(() => AppUi.Output.Contains("Saved to: " + file) ? "" : null, "the export alert");

        var lines = File.ReadAllLines(file);
        Assert.StartsWith("\"Device Name\",\"Model\"", lines[0]);
        // The serial is the fifth field; both sides are ordered, so row order does not matter.
        Assert.Equal(TestApp.Site.Docks.Select(d => d.SerialNo).Order(), lines.Skip(1).Select(line => line.Split(',')[4].Trim('"')).Order());
    }

    /// <summary>
    /// Error logs of the selected online docks (offline 114 left out) go, one CSV per dock read over
    /// SNMP, into a zip in the chosen folder, with the progress popup shown and closed; a dock whose
    /// log can't be read is named in the result alert.
    /// </summary>
    [Fact]
    public async Task ErrorLogsAreReadOverSnmpIntoAZip()
    {
        // agents[2] serves dock 113: its second record has 8 digits, not 16, so its read fails
        // while its CSV still holds the first record.
        ErrorLog(docks.Agents[2], "65A1B2C300000000", "65A1B2C3");
        try
        {
            var page = await HomeAsync(112, 113, 114);
            var folder = Directory.CreateTempSubdirectory("smartdock-logs-").FullName;
            AppUi.Answers.Enqueue(folder);
            int from = AppUi.Output.Length;
            await AppUi.ClickAsync(page.FindByName<Button>("btn_ErrorLog"));
            // The result alert names the dock whose log could not be read in full.
            await AppUi.UntilAsync(() => AppUi.Output[from..].Contains("Alert:  | DUD8385, SN000113, GetTimestemp Hex string must be exactly 16 characters.") ? "" : null, "the result alert");
            Assert.Contains("Page: ErrorLogProgressPopPage", AppUi.Output[from..]);
            await NoPopupAsync();

            // Exactly one zip may be in the folder.
            using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(folder, "* Log *.zip")));
            var logs = zip.Entries.Where(e => e.Name.StartsWith("DUD8385_")).ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(["DUD8385_SN000112.csv", "DUD8385_SN000113.csv"], logs.Keys.Order());
            Assert.Equal(["Time stamp(ms),Error code,Module ID,Information", "1705095875,FW Boot Up,MAIN,0000", "1705095888,MQTT disconnect,NET,0001", "1705095904,Over Current,TPA626,0150"], logs["DUD8385_SN000112.csv"]);
            Assert.Equal(["Time stamp(ms),Error code,Module ID,Information", "1705095875,FW Boot Up,MAIN,0000"], logs["DUD8385_SN000113.csv"]);
            await HomeAsync();
        }
        finally
        {
            // Leaves 113 with a three-record log of 16-digit records.
            ErrorLog(docks.Agents[2], "65A1B2C300000000", "65A1B2D007020001", "65A1B2E0030D0150");
        }
    }

    /// <summary>
    /// Expo API on: POST /PortControl/{id} switches that dock's port, POST /PortControl every online
    /// dock's Ethernet; /dockscombo shows each new state and which dock is offline.
    /// </summary>
    [Fact]
    public async Task ExpoPortControlReachesTheDocksAndDocksComboShowsIt()
    {
        // Expo API is on for this test only; finally puts the earlier value back.
        bool expo = SimulationDatabase.ExpoAPIEnable;
        SimulationDatabase.ExpoAPIEnable = true;
        try
        {
            using var client = TestApp.Client();
            async Task<JsonElement[]> Combo() =>
                [.. JsonDocument.Parse(await client.GetStringAsync("/dockscombo")).RootElement.GetProperty("content").EnumerateArray()];
            async Task PostAsync(string path, Action<DeviceData> change)
            {
                // Built from 113's status so the body has a dock's shape; power and all five USB-A
                // ports are set on before the change.
                var control = new DockStatusControl(Dock(113).Status);
                // pwrSt 0 has bit 2 clear, powered on; 4 on each USB-A sets bit 2, enabled.
                control.data[0].dock.pwrSt = 0;
                control.data[0].usbas = [4, 4, 4, 4, 4];
                change(control.data[0]);
                using var body = new StringContent(JsonConvert.SerializeObject(control), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // 503 is retried every 200 ms until the server takes the request.
                while ((response = await client.PostAsync(path, body)).StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    await Task.Delay(200);
                }
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("success", await response.Content.ReadAsStringAsync());
            }
            async Task UntilComboAsync(Func<JsonElement, bool> shows, string what)
            {
                for (var waited = 0; !(await Combo()).Any(shows); waited += 200)
                {
                    Assert.True(waited < 30000, "Timed out waiting for /dockscombo to show " + what);
                    await Task.Delay(200);
                }
            }
            static JsonElement Data(JsonElement dock) => dock.GetProperty("status").GetProperty("data")[0];
            string id = Dock(113).Id;

            await PostAsync("/PortControl/" + id, data => data.usbas[0] = 0);
            // Only 113 was posted to: 112's first USB-A stays on.
            await UntilComboAsync(d => d.GetProperty("id").GetString() == id && Data(d).GetProperty("usbas")[0].GetInt32() == 0, "113's first USB-A port off");
            Assert.False(UsbA1(113).IsEnabled);
            Assert.True(UsbA1(112).IsEnabled);

            // Without an id the body goes to every online dock; it carries USB-A 4 too, so 113's
            // first port comes back on.
            await PostAsync("/PortControl", data => data.eths = [0]);
            await UntilComboAsync(d => d.GetProperty("id").GetString() == id && Data(d).GetProperty("usbas")[0].GetInt32() == 4 && Data(d).GetProperty("eths")[0].GetInt32() == 0, "113's USB-A on, Ethernet off");
            var combo = await Combo();
            // /dockscombo lists the docks in the store's order, with isDockOffline as text.
            Assert.Equal(TestApp.Site.Docks.Select(d => (d.Id, d.MQTTStatus == true ? "True" : "False")), combo.Select(d => (d.GetProperty("id").GetString(), d.GetProperty("isDockOffline").GetString())));
            // Offline 114 is left out: only online docks take the command.
            await Sdk.UntilAsync(() => TestApp.Site.Docks.Where(d => d.MQTTStatus == false).All(d => !d.Status.Ports.Single(p => p.PortType == PortType.Ethernet).IsEnabled), "every online dock's Ethernet off");

            // Ethernet goes back on so later tests find it enabled.
            await PostAsync("/PortControl", data => data.eths = [4]);
            await Sdk.UntilAsync(() => TestApp.Site.Docks.Where(d => d.MQTTStatus == false).All(d => d.Status.Ports.Single(p => p.PortType == PortType.Ethernet).IsEnabled), "Ethernet back on");
        }
        finally
        {
            SimulationDatabase.ExpoAPIEnable = expo;
        }
    }
}
