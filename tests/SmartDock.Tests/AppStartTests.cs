using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using RestfulAPI_Server;

namespace SmartDock.Tests;

public class AppStartTests
{
    /// <summary>
    /// The Linux start (stubs/MauiHost) runs the app on a fresh app-data folder up to the Welcome
    /// page's licence check, which stops it: the key material here is a placeholder.
    /// </summary>
    [Fact]
    public void AppStartsThroughTheHostUpToTheLicenceAlert()
    {
        // Each run gets its own empty app-data folder, so the files checked below can only come
        // from this start.
        string appData = Directory.CreateTempSubdirectory("smartdock-start-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(MauiHost.Program).Assembly.Location, "--app-data", appData, "--timeout", "100" })
            start.ArgumentList.Add(arg);
        using var host = Process.Start(start)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
        // ReadToEnd returns once the process closes its output.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        string appDir = Path.Combine(appData, "DockNavi APP");
        string serverData = Path.Combine(appDir, "SimulationDatabase", "ServerData");
        Assert.True(File.Exists(Path.Combine(serverData, "ServerData.json")), output);
        Assert.True(File.Exists(Path.Combine(serverData, "ConnectionData.json")), output);
        Assert.True(File.Exists(Path.Combine(appDir, "SmartDockSDK.realm")), output);
        Assert.Contains("Page: WelcomePage", output);
        Assert.Contains("Alert: Error | The license public key is missing. [OK] -> OK", output);
        // The licence alert does not fail the process: it still exits with 0.
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public void MauiProgramBuildsTheAppsServiceProvider()
    {
        var app = SmartDockDeploymentApp.MauiProgram.CreateMauiApp();

        var host = app.Services.GetRequiredService<WebAppHost>();
        // Two lookups giving one instance means WebAppHost is registered as a singleton.
        Assert.Same(host, app.Services.GetRequiredService<WebAppHost>());
    }
}
