using System.Net.Http.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet;
using MQTTnet.Samples.Server;
using RestfulAPI_Server.Web;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Pages.Dashboard;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockDeploymentApp.Pages.SettingPage;
using SmartDockShared.Models;
using SmartDockShared.Snmp;
using ZallaTia.Services;

namespace SmartDock.Tests;

/// <summary>Six docks at 127.0.0.41-46, bound through the SDK and stored, for the device list.</summary>
public sealed class ListedDocks : IAsyncLifetime
{
    internal readonly DockAgent[] Agents = [.. Enumerable.Range(41, 6).Select(n => new DockAgent("127.0.0." + n, Sdk.Community))];

    public async Task InitializeAsync()
    {
        await TestApp.Broker;
        var found = new List<DiscoveredDevice>();
        Assert.Equal(6, (await Sdk.ScanAsync(new SnmpManager(), 41, 46, found: found)).Length);
        var selected = found.Select(_ => true).ToList();
        await TestApp.Site.SetClearFlagCmd([.. found], selected);
        await Server_Simple_Samples.LockMQTTInterceptingAsync();
        try
        {
            await TestApp.Site.StartAddDevicesAsync([.. found], selected, "");
        }
        finally
        {
            await Server_Simple_Samples.UnLockMQTTInterceptingAsync();
        }
        TestApp.Site.Check_Restful_and_Realm_Data_Correct();
    }

    public async Task DisposeAsync()
    {
        await TestApp.Site.StartRemoveDevicesAsync([.. TestApp.Site.Docks]);
        foreach (var agent in Agents)
        {
            agent.Dispose();
        }
    }
}

public class DevicePageTests : IClassFixture<ListedDocks>
{
    private static string[] Rows(DevicesPage page) =>
        [.. ((IVisualTreeElement)page.FindByName<CollectionView>("DeviceList")).GetVisualChildren().OfType<Grid>()
            .Select(row => string.Join(" ", row.Children.OfType<Label>().Select(label => label.Text)))];

    private static Task<string> Text(DevicesPage page, string label, string expected) =>
        AppUi.UntilAsync(() => page.FindByName<Label>(label).Text == expected ? expected : null, $"{label} to read {expected}");

    private static async Task<string[]> RowsAsync(DevicesPage page, int count)
    {
        await AppUi.UntilAsync(() => Rows(page).Length == count ? "" : null, $"{count} rows");
        return await AppUi.Run(() => Rows(page));
    }

    /// <summary>
    /// The stored docks show as rows, five a page, with the count; next and previous move the page;
    /// the search word narrows the list, and so does the online filter once a dock reports.
    /// </summary>
    [Fact]
    public async Task DeviceListShowsPagesSearchesAndFilters()
    {
        var page = await AppUi.GoToAsync<DevicesPage>("//Home");
        await Text(page, "lab_AllCount", "Devices: 6");
        await Text(page, "lab_Page", "1 / 2");
        Assert.Equal(5, (await RowsAsync(page, 5)).Length);

        await AppUi.ClickAsync(page.FindByName<Button>("btn_NextPage"));
        await Text(page, "lab_Page", "2 / 2");
        await RowsAsync(page, 1);
        await AppUi.ClickAsync(page.FindByName<Button>("btn_PreviousPage"));
        await Text(page, "lab_Page", "1 / 2");

        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "SN000043");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        Assert.Contains("127.0.0.43", Assert.Single(await RowsAsync(page, 1)));
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        await RowsAsync(page, 5);

        var dock = TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.44");
        using var client = await Sdk.ConnectAsync("dock-44", Cert(dock).certificatePem, Cert(dock).privateKey);
        await client.PublishStringAsync(Dt(dock) + "/dockstatuses", DockStatuses);
        AppUi.Answers.Enqueue("Online");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_FilterOnline"));
        Assert.Contains("127.0.0.44", Assert.Single(await RowsAsync(page, 1)));

        AppUi.Answers.Enqueue("All");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_FilterOnline"));
        await RowsAsync(page, 5);
    }

    /// <summary>A dock's dt/dockstatuses refreshes its row on the page, with no reload.</summary>
    [Fact]
    public async Task DockStatusesRefreshTheRow()
    {
        var page = await AppUi.GoToAsync<DevicesPage>("//Home");
        var dock = TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.41");
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = dock.SerialNo);
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        Assert.EndsWith("Offline", Assert.Single(await RowsAsync(page, 1)));

        using var client = await Sdk.ConnectAsync("dock-41", Cert(dock).certificatePem, Cert(dock).privateKey);
        await client.PublishStringAsync(Dt(dock) + "/dockstatuses", DockStatuses);

        await AppUi.UntilAsync(() => Rows(page).SingleOrDefault(row => row.EndsWith("InUse")), "the row in use");
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
    }

    private const string DockStatuses = "{\"Sender\":1,\"SessID\":\"1\",\"Ver\":1,\"Data\":[{\"Addr\":\"1\",\"MeshAddr\":101," +
        "\"Dock\":{\"Link\":0,\"PwrSt\":0,\"PwrButEn\":0},\"Usbas\":[1,4],\"Usbcs\":[{\"St\":5}],\"Eths\":[4],\"EthsStatus\":[2],\"Hdmis\":[{\"St\":1}]}]}";

    private static ZallaTia.Models.MQTT_Certs Cert(Dock dock) => SitemqttcertsService.Sitemqttcertses.content
        .Single(c => c.entityID == RestfulAPI_Server.Web.Services.DocksService.Docks1.content.Single(d => d.bleMeshProfile.uuid == dock.UUID).id);

    private static string Dt(Dock dock) => RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content.Single(m => m.cmdEndpoint.Contains(dock.UplinkGroupID)).dtEndpoint;
}
