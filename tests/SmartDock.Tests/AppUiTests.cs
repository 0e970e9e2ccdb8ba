using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using RestfulAPI_Server;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Utils;
using RestfulAPI_SimDatabase;
using System.Net;
using MQTTnet.Samples.Server;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockDeploymentApp.Pages.SettingPage;
using SmartDockDeploymentApp.ViewModels.Device;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Gen2;

namespace SmartDock.Tests;

/// <summary>The app's popups, messages and alerts as its pages and view models use them.</summary>
public class AppUiTests
{
    // The PIN check runs on the Welcome page, which stops at the licence check here: the app's Shell stands in.
    private const string SetPin = "First login: please set a PIN.", SetPinAgain = "Please enter the PIN again.";

    /// <summary>
    /// The Start page: Continue with no interface chosen gives the code's alert and the page stays;
    /// with the run's interface chosen, its address is saved, the device page shows, the REST server
    /// answers there over HTTPS and the SDK's client is on the broker.
    /// </summary>
    [Fact]
    public async Task StartPageStartsTheServersOnTheChosenInterface()
    {
        await AppUi.Started;
        string output = AppUi.Output;
        int start = output.IndexOf("Page: StartPage"), refused = output.IndexOf("Alert:  | Please select a network interface. [OK] -> OK");
        Assert.True(start >= 0 && refused > start && output.IndexOf("Page: ", start + 1) > refused, output);
        Assert.Contains($"\"NetInterfaceAndIP\": \"{TestNet.Interface} ({TestNet.Address})\"", File.ReadAllText(SimulationDatabase.Server_Data_Path));

        using var client = TestApp.Client();
        Assert.Equal(TestNet.Address, RestfulAPI_ServerIP.ServerIP);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Mqttinfo")).StatusCode);
        Assert.Contains(Server_Simple_Samples.AppOwnClientId, Server_Simple_Samples.MQTT_Client_List);
    }

    /// <summary>Add and each tab of the device page land on their Shell routes, and the device tab comes back home.</summary>
    [Fact]
    public async Task DevicePageTabsLandOnTheirRoutes()
    {
        var tabs = new (string Button, Type Page)[]
        {
            ("btn_Add", typeof(IPRangePage)), ("btn_TabDashboard", typeof(DashboardPage)), ("btn_TabFirmware", typeof(FWUpgradePage)),
            ("btn_TabSetting", typeof(SettingPage)), ("btn_TabOSD", typeof(OSDPage)),
        };
        foreach (var (button, type) in tabs)
        {
            var home = await AppUi.GoToAsync<DevicesPage>("//Home");
            await Task.Delay(200);
            await AppUi.ClickAsync(home.FindByName<Button>(button));
            await AppUi.UntilAsync(() => Shell.Current.CurrentPage?.GetType() == type ? "" : null, type.Name);
        }
        var dashboard = await AppUi.GoToAsync<DashboardPage>("//DashboardPage");
        await Task.Delay(200);
        await AppUi.Run(() => ((DevicesViewModel)dashboard.BindingContext).GotoDevicePageCommand.Execute(null));
        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the device page");
    }

    /// <summary>The PIN brand's first start: the PIN is asked twice in popups and stored encrypted.</summary>
    [Fact]
    public async Task FirstStartSetsThePinThroughTwoPopups()
    {
        await AppUi.Started;
        File.Delete(SimulationDatabase.PinCheckPath);
        PinCheck.ForcePinCheck = true;

        var check = AppUi.Run(() => PinCheck.PinCheckProcess());
        await AppUi.EnterPinAsync(SetPin, "Abc123");
        await AppUi.EnterPinAsync(SetPinAgain, "Abc123");

        Assert.Equal((true, ""), await check);
        var stored = JsonConvert.DeserializeObject<PinCheck>(AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(SimulationDatabase.PinCheckPath)), AES_ECB_Manager.TheKey));
        Assert.Equal("Abc123", stored.PinCode);
        Assert.True(stored.Enable);
    }

    /// <summary>A second PIN that differs is refused with an alert; leaving there stores nothing.</summary>
    [Fact]
    public async Task PinsThatDoNotMatchAreRefused()
    {
        await AppUi.Started;
        File.Delete(SimulationDatabase.PinCheckPath);
        PinCheck.ForcePinCheck = true;
        int from = AppUi.Output.Length;
        AppUi.Answers.Enqueue("Exit the application");
        var check = AppUi.Run(() => PinCheck.PinCheckProcess());
        await AppUi.EnterPinAsync(SetPin, "Abc123");
        await AppUi.EnterPinAsync(SetPinAgain, "Abc124");

        Assert.Equal((false, null), await check);
        Assert.Contains("Alert: Incorrect PIN | The PINs do not match. [Re-enter / Exit the application] -> Exit the application", AppUi.Output[from..]);
        Assert.False(File.Exists(SimulationDatabase.PinCheckPath));
    }

    /// <summary>Back on the IP range page: its view model sends NavigateToHome, the page takes the Shell home.</summary>
    [Fact]
    public async Task BackOnTheIPRangePageGoesHome()
    {
        await AppUi.Started;
        var page = await AppUi.GoToAsync<IPRangePage>("//IPRangePage");
        var back = await AppUi.UntilAsync(() => page.BindingContext is IPRangeViewModel vm
            ? page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Command == vm.BackPriCommand)
            : null, "the IP range page's Back button");

        await AppUi.Run(() => ((IButton)back).Clicked());

        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the Home page");
    }
}
