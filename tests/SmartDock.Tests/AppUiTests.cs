using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using RestfulAPI_Server;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Utils;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Gen2;

namespace SmartDock.Tests;

/// <summary>The app's popups, messages and alerts as its pages and view models use them.</summary>
public class AppUiTests
{
    // The PIN check runs on the Welcome page, which stops at the licence check here: a blank page stands in.
    private const string SetPin = "First login: please set a PIN.", SetPinAgain = "Please enter the PIN again.";

    /// <summary>The PIN brand's first start: the PIN is asked twice in popups and stored encrypted.</summary>
    [Fact]
    public async Task FirstStartSetsThePinThroughTwoPopups()
    {
        await AppUi.ShowAsync(("Blank", typeof(ContentPage)));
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
        await AppUi.ShowAsync(("Blank", typeof(ContentPage)));
        File.Delete(SimulationDatabase.PinCheckPath);
        PinCheck.ForcePinCheck = true;
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            AppUi.Answers.Enqueue("Exit the application");
            var check = AppUi.Run(() => PinCheck.PinCheckProcess());
            await AppUi.EnterPinAsync(SetPin, "Abc123");
            await AppUi.EnterPinAsync(SetPinAgain, "Abc124");

            Assert.Equal((false, null), await check);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Alert: Incorrect PIN | The PINs do not match. [Re-enter / Exit the application] -> Exit the application", output.ToString());
        Assert.False(File.Exists(SimulationDatabase.PinCheckPath));
    }

    /// <summary>Back on the IP range page: its view model sends NavigateToHome, the page takes the Shell home.</summary>
    [Fact]
    public async Task BackOnTheIPRangePageGoesHome()
    {
        await AppUi.ShowAsync(("IPRangePage", typeof(IPRangePage)), ("Home", typeof(DevicesPage)));
        var back = await AppUi.UntilAsync(() => Shell.Current.CurrentPage is IPRangePage { BindingContext: IPRangeViewModel vm } page
            ? page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Command == vm.BackPriCommand)
            : null, "the IP range page's Back button");

        await AppUi.Run(() => ((IButton)back).Clicked());

        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the Home page");
    }

    /// <summary>The host's address changes and no dock is there to follow: the services move and a toast says the docks stayed.</summary>
    [Fact]
    public async Task HostAddressChangeWithNoDockThereShowsAToast()
    {
        await TestApp.Broker;
        WebAppHost.WebAppHost_Interface = TestApp.Server;
        RestfulAPI_ServerIP.ServerIP = TestApp.ServerAddress;
        await TestApp.Server.ReStartAsync(TestApp.Certificate);
        await AppUi.ShowAsync(("Home", typeof(DevicesPage)));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            NetworkMonitor.NetworkMonitorStart("lo");
            NetworkMonitor.NetworkAddressChangedCallback(null, EventArgs.Empty);
            for (var waited = 0; !output.ToString().Contains("Toast"); waited += 200)
            {
                Assert.True(waited < 40000, output.ToString());
                await Task.Delay(200);
            }
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Toast (Long): The devices were left on the previous network.", output.ToString());
        Assert.Equal("127.0.0.1", RestfulAPI_ServerIP.ServerIP.ToString());
    }
}
