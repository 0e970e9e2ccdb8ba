using Microsoft.Maui;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockShared.Models;

namespace SmartDock.Tests;

/// <summary>Six docks at 127.0.0.41-46, bound through the SDK and stored, for the device list.</summary>
public sealed class ListedDocks() : StandInDocks(41, 6);

public class DevicePageTests(ListedDocks docks) : IClassFixture<ListedDocks>
{
    /// <summary>
    /// Each realized row Grid becomes its labels' texts joined by spaces, so a row's state word
    /// comes last and the dock's address appears in it.
    /// </summary>
    private static string[] Rows(DevicesPage page) =>
        [.. ((IVisualTreeElement)page.FindByName<CollectionView>("DeviceList")).GetVisualChildren().OfType<Grid>()
            .Select(row => string.Join(" ", row.Children.OfType<Label>().Select(label => label.Text)))];

    private static Task<string> Text(DevicesPage page, string label, string expected) =>
        AppUi.UntilAsync(() => page.FindByName<Label>(label).Text == expected ? expected : null, $"{label} to read {expected}");

    private static async Task<string[]> RowsAsync(DevicesPage page, int count)
    {
        // UntilAsync waits for a non-null result, so "" stands for success and null for keep
        // waiting.
        await AppUi.UntilAsync(() => Rows(page).Length == count ? "" : null, $"{count} rows");
        // The rows are read again on the UI thread once their count is right, rather than
        // returning the rows seen while polling.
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

        // Setting the text does not search by itself; the Search button applies it.
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "SN000043");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        Assert.Contains("127.0.0.43", Assert.Single(await RowsAsync(page, 1)));
        // An empty search brings back the full list, so the next steps start from five rows.
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        await RowsAsync(page, 5);

        docks.Agents[3].Change(dock => dock["status"]["dock"]["pwrSt"] = 4);
        // The filter button asks for a choice; the queued answer is what it picks.
        AppUi.Answers.Enqueue("Power off");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_FilterPower"));
        Assert.Contains("127.0.0.44", Assert.Single(await RowsAsync(page, 1)));

        AppUi.Answers.Enqueue("All");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_FilterPower"));
        await RowsAsync(page, 5);
        // Restored because both tests of the class share these docks.
        docks.Agents[3].Change(dock => dock["status"]["dock"]["pwrSt"] = 0);
    }

    /// <summary>A dock stand-in's dt/dockstatuses refreshes its row on the page, with no reload.</summary>
    [Fact]
    public async Task DockStatusesRefreshTheRow()
    {
        var page = await AppUi.GoToAsync<DevicesPage>("//Home");
        var dock = TestApp.Site.Docks.Single(d => d.IPAddress == "127.0.0.41");
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = dock.SerialNo);
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
        // The row ends with the dock's state word; it must read InUse before the change below.
        Assert.EndsWith("InUse", Assert.Single(await RowsAsync(page, 1)));

        docks.Agents[0].Change(state => state["status"]["dock"]["pwrSt"] = 4);

        // Waiting on the row's own text shows the page updated it with no reload.
        await AppUi.UntilAsync(() => Rows(page).SingleOrDefault(row => row.EndsWith("PowerOff")), "the row powered off");
        // Power, search and list are put back for the other test sharing the fixture.
        docks.Agents[0].Change(state => state["status"]["dock"]["pwrSt"] = 0);
        await AppUi.Run(() => page.FindByName<Entry>("ent_Search").Text = "");
        await AppUi.ClickAsync(page.FindByName<Button>("btn_Search"));
    }
}
