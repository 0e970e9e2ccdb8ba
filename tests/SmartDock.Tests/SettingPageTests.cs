using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using RestfulAPI_Server.Utils;
using RestfulAPI_Server.Web.Services;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.SettingPage;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using SmartDockShared.Models;
using SmartDockShared.Snmp;

namespace SmartDock.Tests;

/// <summary>Two docks at 127.0.0.81-82, bound through the SDK, stored and online, for the settings page.</summary>
public sealed class SettingDocks() : StandInDocks(81, 2);

public class SettingPageTests(SettingDocks docks) : IClassFixture<SettingDocks>
{
    private readonly string folder = Directory.CreateTempSubdirectory("smartdock-settings-").FullName;

    /// <summary>The settings page opened on one of its sections, as a user opens it.</summary>
    private static async Task<SettingPage> OpenAsync(string section)
    {
        await AppUi.Started;
        var page = await AppUi.GoToAsync<SettingPage>("//SettingPage");
        await AppUi.UntilAsync(() => page.IsLoaded ? page : null, "the settings page loaded");
        await AppUi.ClickAsync(page.FindByName<Button>(section));
        return page;
    }

    /// <summary>What the Welcome page's PIN check leaves when no PIN is kept and the brand asks for none.</summary>
    private static async Task NoPinAsync()
    {
        await AppUi.Started;
        File.Delete(SimulationDatabase.PinCheckPath);
        PinCheck.ForcePinCheck = false;
        await AppUi.Run(() => PinCheck.PinCheckProcess());
    }

    private static Task Click(SettingPage page, string button) => AppUi.ClickAsync(page.FindByName<Button>(button));

    /// <summary>Asks for the app PIN with a new PIN, typed twice, and saves.</summary>
    private static async Task SaveNewPinAsync(SettingPage page, string pin)
    {
        await AppUi.Run(() =>
        {
            page.FindByName<CheckBox>("ckb_PinEnable").IsChecked = true;
            page.FindByName<Entry>("ent_NewPin").Text = pin;
            page.FindByName<Entry>("ent_NewPinAgain").Text = pin;
        });
        await Click(page, "btn_SavePin");
    }

    private static Task<string> Shown(int from, string text) =>
        AppUi.UntilAsync(() => AppUi.Output[from..].Contains(text) ? text : null, text);

    /// <summary>
    /// French is chosen from the page: Language.ini is written (its folder made first), the device
    /// page's filter words and the firmware words follow; English comes back the same way.
    /// </summary>
    [Fact]
    public async Task FrenchIsChosenAndTheDeviceAndFirmwareWordsFollow()
    {
        var page = await OpenAsync("btn_Power");
        string languageFile = Path.Combine(SimulationDatabase.DB_BaseFolder_Path, "UserInterface", "Language.ini");
        if (Directory.Exists(Path.GetDirectoryName(languageFile)))
        {
            Directory.Delete(Path.GetDirectoryName(languageFile)!, true);
        }
        try
        {
            AppUi.Answers.Enqueue("French");
            await Click(page, "btn_Language");
            await AppUi.UntilAsync(() => App.LocManager.CurrentCulture == "fr-FR" ? "" : null, "French");
            Assert.Equal("French", await AppUi.Run(() => page.FindByName<Button>("btn_Language").Text));
            Assert.Equal("fr-FR", AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(languageFile)), AES_ECB_Manager.TheKey));
            Assert.Equal("Réussi", FW_Upgeade_UI.SuccessWord);
            var devices = await AppUi.GoToAsync<DevicesPage>("//Home");
            await AppUi.UntilAsync(() => devices.FindByName<Button>("btn_FilterModel").Text == "Tous" ? "" : null, "the filter word Tous");
        }
        finally
        {
            page = await OpenAsync("btn_Power");
            AppUi.Answers.Enqueue(App.LocManager["SettingPage_English"]);
            await Click(page, "btn_Language");
            await AppUi.UntilAsync(() => App.LocManager.CurrentCulture == "en-US" ? "" : null, "English");
        }
        Assert.Equal("Succeeded", FW_Upgeade_UI.SuccessWord);
    }

    /// <summary>
    /// A power-saving button keeps the idle time in ServerData.json and tells the docks (syncConfig): each
    /// fetches its dockconfs and keeps the new idle time.
    /// </summary>
    [Fact]
    public async Task IdleTimeIsKeptAndTheDocksFetchIt()
    {
        var page = await OpenAsync("btn_Power");
        try
        {
            await Click(page, "btn_Idle20Min");
            Assert.Contains("\"IdlingTime\": 1200", File.ReadAllText(SimulationDatabase.Server_Data_Path));
            foreach (var agent in docks.Agents)
            {
                await AppUi.UntilAsync(() => File.ReadAllText(Path.Combine(agent.State, "dock.json")).Contains("\"idleTimeInSec\": 1200") ? "" : null, "the idle time on " + agent.Address);
            }
        }
        finally
        {
            await Click(page, "btn_IdleNever");
        }
    }

    /// <summary>
    /// The PIN brand's app PIN: enabled with a valid PIN, it is saved, pushed over SNMP to each online dock,
    /// read back and stored on the dock; disabled through the PIN popup.
    /// </summary>
    [Fact]
    public async Task PinIsPushedToTheOnlineDocksAndDisabledThroughThePopup()
    {
        await NoPinAsync();
        PinCheck.PindToConnectCheck = true;
        try
        {
            var page = await OpenAsync("btn_Pin");
            int from = AppUi.Output.Length;
            await SaveNewPinAsync(page, "Abc123");
            await Shown(from, "Alert:  | Successful [OK]");
            Assert.Equal((true, "Abc123"), Stored());
            foreach (var agent in docks.Agents)
            {
                Assert.Equal("Abc123", AESCBCDecryptor.Decrypt2(agent[17]));
            }
            Assert.All(TestApp.Site.Docks, d => Assert.Equal("Abc123", d.CertId));

            from = AppUi.Output.Length;
            await AppUi.Run(() => page.FindByName<CheckBox>("ckb_PinEnable").IsChecked = false);
            await Click(page, "btn_SavePin");
            await AppUi.EnterPinAsync("Enter your PIN", "Abc123");
            await Shown(from, "Alert:  | Successful [OK]");
            Assert.Equal((false, ""), Stored());
        }
        finally
        {
            PinCheck.PindToConnectCheck = false;
        }
    }

    private static (bool, string) Stored()
    {
        var pin = Newtonsoft.Json.JsonConvert.DeserializeObject<PinCheck>(AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(SimulationDatabase.PinCheckPath)), AES_ECB_Manager.TheKey))!;
        return (pin.Enable, pin.PinCode);
    }

    /// <summary>A new PIN of five characters gets the code's alert and nothing is stored.</summary>
    [Fact]
    public async Task PinOfTheWrongLengthIsRefused()
    {
        await NoPinAsync();
        var page = await OpenAsync("btn_Pin");
        int from = AppUi.Output.Length;
        await SaveNewPinAsync(page, "Abc12");
        await Shown(from, "Alert:  | The new PIN must have 6 to 12 characters. [OK]");
        Assert.False(File.Exists(SimulationDatabase.PinCheckPath));
    }

    /// <summary>
    /// A backup to a .docks file, then a restore on an emptied store: the docks come back whole, the
    /// REST records are saved and the REST server serves them.
    /// </summary>
    [Fact]
    public async Task BackupThenRestoreOnAnEmptiedStoreBringsTheDocksBack()
    {
        var page = await OpenAsync("btn_Backup");
        var before = Docks();
        var keys = DocksService.Docks1.content.Select(d => (d.id, d.bleMeshProfile.deviceKey)).ToArray();
        int from = AppUi.Output.Length;
        AppUi.Answers.Enqueue(folder);
        AppUi.Answers.Enqueue("site");
        await Click(page, "btn_BackupDevice");
        await Shown(from, "Alert:  | Success [OK]");

        await TestApp.Site.StartRemoveDevicesAsync([.. TestApp.Site.Docks]);
        DocksService.Docks1.content.Clear();
        SimulationDatabase.Save_RestfulAPI_Endpoint();
        Assert.Empty(TestApp.Site.Docks);

        AppUi.Answers.Enqueue(Path.Combine(folder, "site.docks"));
        await Click(page, "btn_ImportDevice");
        await AppUi.UntilAsync(() => TestApp.Site.Docks.Count == before.Length ? "" : null, "the restored docks");
        Assert.Equal(before, Docks());
        string saved = AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(SimulationDatabase.DB_RestfulAPI_Dock_Path)), AES_ECB_Manager.TheKey);
        using var client = TestApp.Client();
        foreach (var (id, key) in keys)
        {
            Assert.Contains(id, saved);
            Assert.Contains(id, await client.GetStringAsync("/Docks?bleMeshProfile.deviceKey=" + key));
        }
    }

    private static string[] Docks() =>
        [.. TestApp.Site.Docks.Select(d => string.Join(" ", d.Id, d.UUID, d.Name, d.SerialNo, d.MACAddress, d.IPAddress, d.UplinkGroupID)).Order()];

    /// <summary>
    /// The licence files as written: an upgrade request is saved with its record; a key file is refused
    /// by the licence check (no key material here makes one pass); a transfer, with no more docks bound
    /// than the minimum capacity, writes its request and drops the capacity to that minimum.
    /// </summary>
    [Fact]
    public async Task LicenceRequestImportAndTransferRunAsWritten()
    {
        int capacity = SimulationDatabase.Device_Capacity, minimum = DeviceModelHelper.Minimun_Device_Capacity;
        DeviceModelHelper.LicenseKeyEnable = true;
        var page = await OpenAsync("btn_License");
        try
        {
            int from = AppUi.Output.Length, records = SimulationDatabase.DockNaviKeyRecords.Count;
            AppUi.Answers.Enqueue(folder);
            await Click(page, "btn_UpgradeRequest");
            await Shown(from, "Alert:  | Success [OK]");
            Assert.True(File.Exists(Path.Combine(folder, "UpgradeRequesLicense.cfg")));
            Assert.Equal(LicensKeyStatus.NotActivatedYet.ToString(), SimulationDatabase.DockNaviKeyRecords.Skip(records).Single().status);
            Assert.True(File.Exists(SimulationDatabase.LicenseKeyRecordPath));

            from = AppUi.Output.Length;
            string key = Path.Combine(folder, "licence.key");
            File.WriteAllText(key, File.ReadAllText(Path.Combine(folder, "UpgradeRequesLicense.cfg")));
            AppUi.Answers.Enqueue(key);
            await Click(page, "btn_LicenseKeyImport");
            await Shown(from, "Alert: Failed | Import failed: ");
            Assert.False(File.Exists(SimulationDatabase.LicenseKeyPath));
            Assert.Equal(capacity, SimulationDatabase.Device_Capacity);

            from = AppUi.Output.Length;
            DeviceModelHelper.Minimun_Device_Capacity = docks.Agents.Length;
            AppUi.Answers.Enqueue("OK");
            AppUi.Answers.Enqueue(folder);
            await Click(page, "btn_TransferRequest");
            await Shown(from, "Alert:  | Success [OK]");
            Assert.True(File.Exists(Path.Combine(folder, "TransferRequestLicense.cfg")));
            Assert.Equal(docks.Agents.Length, SimulationDatabase.Device_Capacity);
            await AppUi.UntilAsync(() => page.FindByName<Label>("lab_DeviceCapacity").Text == $"Device capacity: {docks.Agents.Length}" ? "" : null, "the capacity shown");
        }
        finally
        {
            SimulationDatabase.Device_Capacity = capacity;
            DeviceModelHelper.Minimun_Device_Capacity = minimum;
        }
    }

    /// <summary>A transfer is refused while more docks are bound than the minimum capacity; no folder is asked for.</summary>
    [Fact]
    public async Task TransferIsRefusedWhileMoreDocksAreBoundThanTheMinimum()
    {
        DeviceModelHelper.LicenseKeyEnable = true;
        var page = await OpenAsync("btn_License");
        int from = AppUi.Output.Length, capacity = SimulationDatabase.Device_Capacity;
        Assert.True(DeviceModelHelper.Minimun_Device_Capacity < docks.Agents.Length);
        await Click(page, "btn_TransferRequest");
        await Shown(from, $"Alert:  | The number of devices exceeds the allowed number of {DeviceModelHelper.Minimun_Device_Capacity}. [OK]");
        Assert.DoesNotContain("Prompt: Select folder", AppUi.Output[from..]);
        Assert.Equal(capacity, SimulationDatabase.Device_Capacity);
    }

    /// <summary>USB rules: Add opens the blocklist popup, whose USB class chips are added and removed.</summary>
    [Fact]
    public async Task AddRuleOpensTheUsbPopupWithItsChips()
    {
        var page = await OpenAsync("btn_USBManagement");
        await Click(page, "btn_AddRule");
        var popup = await AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
            .SelectMany(p => p.GetVisualTreeDescendants()).OfType<AddToUSBManaPopupPage>().FirstOrDefault(), "the USB rule popup");
        string[] Chips() => [.. popup.FindByName<HorizontalStackLayout>("chipContainer").GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text)];
        try
        {
            Assert.Equal("Add to blocklist", await AppUi.Run(() => popup.FindByName<Label>("label_MainTitle").Text));
            await AppUi.Run(() =>
            {
                var entry = popup.FindByName<Entry>("entry_USBClass");
                entry.Text = " 08 ";
                entry.SendCompleted();
            });
            Assert.Equal(["DefaultC111hip", "08"], await AppUi.Run(Chips));

            await AppUi.Run(() =>
            {
                foreach (var delete in popup.FindByName<HorizontalStackLayout>("chipContainer").GetVisualTreeDescendants().OfType<ImageButton>().ToList())
                {
                    ((IButton)delete).Clicked();
                }
            });
            Assert.Empty(await AppUi.Run(Chips));
        }
        finally
        {
            await AppUi.Run(() => popup.Close());
        }
    }
}
