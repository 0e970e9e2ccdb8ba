using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using RestfulAPI_Server;
using RestfulAPI_Server.Web;
using RestfulAPI_Server.Web.Services;
using RestfulAPI_SimDatabase;
using ZallaTia.Controllers;
using ZallaTia.Models;
using ZallaTia.Services;

namespace SmartDock.Tests;

/// <summary>
/// These tests write into shared static services, so each uses fresh ids or restores what it
/// changes.
/// </summary>
public class RestServerTests
{
    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        // The status is checked before parsing, so a 404 fails here rather than as a JSON error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task DockFetchesItsDockConfigCertificateAndBrokerInfo()
    {
        using var client = TestApp.Client();
        // A fresh Guid keeps these records apart from any others in the shared lists.
        string dockId = Guid.NewGuid().ToString();
        DocksService.Docks1.content.Add(new Dock_Restful_API { id = dockId, uplinkGroupID = dockId, bleMeshProfile = new BleMeshProfile { deviceKey = "KEY-" + dockId } });
        DockconfsService.Dockconfses.content.Add(new Dockconf { dockID = dockId, idleTimeInSec = 5, ethStatus = 2 });
        SitemqttcertsService.Sitemqttcertses.AddCertToContent(new MQTT_Certs { entityID = dockId, certificatePem = "PEM-" + dockId });
        MqttinfoService.Mqttinfo1.content.Add(new Mqtt_Information { uri = "127.0.0.2", cmdEndpoint = dockId + "/cmd", topicRoot = SimulationDatabase.MQTTTopicRoot });
        // The answer takes its idle time from the server data, not the stored record: 5 is stored,
        // 600 is returned.
        SimulationDatabase.Server_Data_DockNavi1.IdlingTime = 600;

        var dock = await GetJsonAsync(client, "/Docks?bleMeshProfile.deviceKey=KEY-" + dockId);
        Assert.Equal(dockId, dock.GetProperty("content")[0].GetProperty("id").GetString());

        var dockconf = (await GetJsonAsync(client, "/Dockconfs?dockID=" + dockId)).GetProperty("content")[0];
        Assert.Equal(600, dockconf.GetProperty("idleTimeInSec").GetInt32());
        // Although 2 is stored, ethStatus is served as 0.
        Assert.Equal(0, dockconf.GetProperty("ethStatus").GetInt32());

        var cert = await GetJsonAsync(client, "/Sitemqttcerts?entityID=" + dockId);
        Assert.Equal("PEM-" + dockId, cert.GetProperty("content")[0].GetProperty("certificatePem").GetString());

        var mqttinfo = await GetJsonAsync(client, "/Mqttinfo");
        Assert.Equal(SimulationDatabase.MQTTTopicRoot, mqttinfo.GetProperty("content")[0].GetProperty("topicRoot").GetString());

        // An unknown key answers 404, not an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Docks?bleMeshProfile.deviceKey=unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Sitemqttcerts?entityID=unknown")).StatusCode);
    }

    [Fact]
    public async Task FirmwarePackageIsListedAndDownloadedInRanges()
    {
        using var client = TestApp.Client();
        string folder = Path.Combine(SimulationDatabase.DB_FWFile_Path, "DUD8390_v4.1.98");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "DUD8390.json"), "{\"name\":\"DUD8390\",\"version\":\"v4.1.98\",\"date\":\"2026-01-01\",\"desc\":\"test\"}");
        // Each byte equals its index, so any slice can be checked by value.
        byte[] firmware = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "MCU_4.1.2.bin"), firmware);
        // The firmware folder is scanned again so the new package is listed.
        SimulationDatabase.Initial_FW_URLs();

        string id = FirmwareurlsService.Firmwareurls1.content.Single(z => z.name == "DUD8390").id;
        var package = (await GetJsonAsync(client, "/Firmwareurls?id=" + id)).GetProperty("content")[0];
        string url = package.GetProperty("firmlets")[0].GetProperty("url").GetString();

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Range ends are inclusive: 10-19 is 10 bytes, firmware[10..20], reported as "bytes
        // 10-19/64".
        request.Headers.Range = new RangeHeaderValue(10, 19);
        var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(firmware[10..20], await response.Content.ReadAsByteArrayAsync());
        Assert.Equal("bytes 10-19/64", response.Content.Headers.GetValues("Content-Range").Single());

        // A range with no end, as media players send, runs to the end of the file.
        request = new HttpRequestMessage(HttpMethod.Get, url);
        // From 60 with no end gives the last 4 bytes, 60 to 63.
        request.Headers.Range = new RangeHeaderValue(60, null);
        response = await client.SendAsync(request);
        Assert.Equal(firmware[60..], await response.Content.ReadAsByteArrayAsync());

        // An unknown file name in an otherwise valid URL answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url.Replace("MCU_4.1.2", "MCU_9.9.9"))).StatusCode);
    }

    [Fact]
    public async Task OsdImageIsDownloaded()
    {
        using var client = TestApp.Client();
        Directory.CreateDirectory(SimulationDatabase.DB_OSDImage_Path);
        // Byte 255 - i, so this file's content differs from the firmware pattern.
        byte[] image = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();
        File.WriteAllBytes(Path.Combine(SimulationDatabase.DB_OSDImage_Path, "logo.png"), image);

        var response = await client.GetAsync("/OSDImages/logo.png");
        Assert.Equal(image, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);

        var request = new HttpRequestMessage(HttpMethod.Get, "/OSDImages/logo.png");
        request.Headers.Range = new RangeHeaderValue(16, null);
        response = await client.SendAsync(request);
        Assert.Equal(image[16..], await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/OSDImages/missing.png")).StatusCode);
    }

    [Fact]
    public async Task ExpoEndpointsAnswerOnlyWhenEnabledAndPairDocksWithStatus()
    {
        using var client = TestApp.Client();
        // The handlers are static events, so they are removed in finally to keep them out of other
        // tests.
        ConnectedDocksController.GetConnectedDocksHandler docks = () => new List<object> { new { id = "dock-1", name = "Desk 1" } };
        PortControlController.GetDockStatusControlHandler status = () => new List<object> { new { power = true } };
        ConnectedDocksController.OnGetConnectedDocks += docks;
        PortControlController.OnGetDockStatusControl += status;
        try
        {
            SimulationDatabase.ExpoAPIEnable = false;
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/dockscombo")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ConnectedDocks")).StatusCode);

            SimulationDatabase.ExpoAPIEnable = true;
            // /dockscombo pairs each connected dock with the status from the second handler.
            var combo = (await GetJsonAsync(client, "/dockscombo")).GetProperty("content")[0];
            Assert.Equal("dock-1", combo.GetProperty("id").GetString());
            Assert.True(combo.GetProperty("status").GetProperty("power").GetBoolean());
        }
        finally
        {
            SimulationDatabase.ExpoAPIEnable = false;
            ConnectedDocksController.OnGetConnectedDocks -= docks;
            PortControlController.OnGetDockStatusControl -= status;
        }
    }

    [Fact]
    public async Task RestartMovesTheServerToTheNewAddress()
    {
        // This client is made for the old address before the move.
        using var before = TestApp.Client();
        var home = TestApp.ServerAddress;
        RestfulAPI_ServerIP.ServerIP = IPAddress.Parse("127.0.0.3");
        await TestApp.Server.ReStartAsync(TestApp.Certificate);
        Assert.False(WebAppHost.RestfulAPI_Fail_Flag, WebAppHost.RestfulAPI_Fail_Message);

        using var after = TestApp.Client();
        Assert.Equal(HttpStatusCode.OK, (await after.GetAsync("/Mqttinfo")).StatusCode);
        // The old address no longer accepts requests once the server has moved.
        await Assert.ThrowsAsync<HttpRequestException>(() => before.GetAsync("/Mqttinfo"));

        // The default address is the one localhost already listens on.
        RestfulAPI_ServerIP.ServerIP = IPAddress.Loopback;
        await TestApp.Server.ReStartAsync(TestApp.Certificate);
        Assert.False(WebAppHost.RestfulAPI_Fail_Flag, WebAppHost.RestfulAPI_Fail_Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => after.GetAsync("/Mqttinfo"));
        using var local = TestApp.Client();
        Assert.Equal(HttpStatusCode.OK, (await local.GetAsync("/Mqttinfo")).StatusCode);

        // Puts the server back where the other tests expect it.
        RestfulAPI_ServerIP.ServerIP = home;
        await TestApp.Server.ReStartAsync(TestApp.Certificate);
    }

    [Fact]
    public void DatabaseKeepsItsServerIdentityAcrossStarts()
    {
        _ = TestApp.AppData;
        string uplinkGroup = SimulationDatabase.Server_Data_DockNavi1.UplinkGroup;
        string certificate = SimulationDatabase.MQTT_PemCert;

        // Initializing again on the same folder must keep the uplink group and the certificate,
        // not create new ones.
        SimulationDatabase.Initialize(TestApp.AppData);

        Assert.Equal(uplinkGroup, SimulationDatabase.Server_Data_DockNavi1.UplinkGroup);
        Assert.Equal(certificate, SimulationDatabase.MQTT_PemCert);
    }
}
