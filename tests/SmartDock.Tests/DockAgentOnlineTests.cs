using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using ZallaTia.Controllers;

namespace SmartDock.Tests;

/// <summary>A dock stand-in at 127.0.0.31 bound as the app binds it comes online through its own HTTPS and MQTT side.</summary>
public class DockAgentOnlineTests
{
    /// <summary>
    /// Indexes of the matching ports, in port order; e.g. only the first port off gives [0].
    /// </summary>
    private static int[] Ports(Dock dock, Func<DockPortStatus, bool> which) =>
        [.. dock.Status.Ports.Select((port, i) => which(port) ? i : -1).Where(i => i >= 0)];

    [Fact]
    public async Task BoundDockComesOnlineByItselfObeysPortControlAndDropsOffOnReset()
    {
        // The broker must be up before the dock tries to connect.
        await TestApp.Broker;
        using var agent = new DockAgent("127.0.0.31", Sdk.Community);
        var found = new List<DiscoveredDevice>();
        // A scan of 31 to 31 must find just this agent; found receives the device to bind.
        Assert.Equal(["127.0.0.31"], await Sdk.ScanAsync(new SnmpManager(), 31, 31, found: found));
        var askedFrom = new List<string>();
        // Each config request's client address is recorded, to show the dock itself asked for its
        // records.
        DockconfsController.RestDockconfsEventHandler askedConfig = (dockID, clientIP) => askedFrom.Add(clientIP);
        DockconfsController.RestDockconfsEventHandler1 += askedConfig;
        Dock dock;
        try
        {
            await TestApp.Site.SetClearFlagCmd([.. found], [true]);
            // Intercepting stays locked only for the add; the unlock sits in finally so a failed
            // add cannot leave it locked.
            await Server_Simple_Samples.LockMQTTInterceptingAsync();
            try
            {
                dock = Assert.Single((await TestApp.Site.StartAddDevicesAsync([.. found], [true], "")).Item1);
            }
            finally
            {
                await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }

            // The dock fetches its records, connects with its site certificate and reports its ports.
            await Sdk.UntilAsync(() => dock.MQTTStatus == false && dock.Status.Ports.Count > 0, "the dock coming online");
            // MQTTStatus reads false while the dock is online and true once it drops off.
            Assert.Equal((StatusState.InUse, 13), (dock.Status.State, dock.Status.Ports.Count));
            Assert.Equal([0, 5, 7, 9], Ports(dock, p => p.IsConnected));
            Assert.Empty(Ports(dock, p => !p.IsEnabled));
            Assert.Contains("127.0.0.31", askedFrom);
        }
        finally
        {
            // The handler is on a static event, so it is removed in finally or later binds would
            // keep adding to askedFrom.
            DockconfsController.RestDockconfsEventHandler1 -= askedConfig;
        }

        // The first USB-A port turned off, as the device page builds the command.
        var control = new DockStatusControl(dock.Status);
        // Zero in the first USB-A slot turns off port 0, the only one then expected off.
        control.data[0].usbas[0] = 0;
        await SmartDockSDK.Instance.Set_Control_Dock(dock, JsonConvert.SerializeObject(control));
        await Sdk.UntilAsync(() => Ports(dock, p => !p.IsEnabled).Length > 0, "the port turned off");
        Assert.Equal([0], Ports(dock, p => !p.IsEnabled));
        Assert.Equal(StatusState.InUse, dock.Status.State);

        await SmartDockSDK.Instance.Set_One_Device_Reset(dock);
        await Sdk.UntilAsync(() => dock.MQTTStatus == true, "the dock dropping off");
        Assert.Equal(StatusState.Offline, dock.Status.State);
        Assert.Equal(("", "", "0"), (agent[12], agent[13], agent[16]));

        // Removal puts the stored site data back before it is checked.
        await TestApp.Site.StartRemoveDevicesAsync([dock]);
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();
    }
}
