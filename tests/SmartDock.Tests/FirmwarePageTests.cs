using System.IO.Compression;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Pages.Firmwareupgrade;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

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
}

public class FirmwarePageTests
{
    private static IEnumerable<T> Views<T>(Element root) => ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>();

    /// <summary>The row of a package on the page's package list, once shown.</summary>
    private static Task<Grid> PacketRowAsync(FWUpgradePage page, string version) => AppUi.UntilAsync(() =>
        Views<Grid>(page.FindByName<CollectionView>("PackageList")).FirstOrDefault(g => g.BindingContext is FW_Manage_UI_Packet p && p.Version == version),
        "the row of package " + version);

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
}
