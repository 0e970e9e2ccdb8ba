using System.Diagnostics;
using System.Net;

namespace SmartDock.Tests;

/// <summary>
/// A dock stand-in (stubs/DockAgent: snmpd) on one 127.0.0.x address, with its values file;
/// stopped on Dispose.
/// </summary>
internal sealed class DockAgent : IDisposable
{
    private static readonly string Script = FindScript();
    private readonly string state = Path.Combine(Path.GetTempPath(), "dock-" + Guid.NewGuid().ToString("N"));

    public DockAgent(string address, string community, string? model = null)
    {
        Address = IPAddress.Parse(address);
        Run(model, address, state, community);
    }

    public IPAddress Address { get; }

    /// <summary>The stand-in's state folder.</summary>
    public string State => state;

    /// <summary>The value of scalar 1.3.6.1.4.1.26381.1.3.N.0 as the dock holds it now.</summary>
    public string this[int n] => Lines().Select(line => line.Split(' ', 3)).Single(p => p[0] == n.ToString()).ElementAtOrDefault(2) ?? "";

    /// <summary>Replaces scalar N with "TYPE VALUE", or drops it when null (the dock then refuses it).</summary>
    public void Set(int n, string? typeAndValue)
    {
        var lines = Lines().Where(line => line.Split(' ')[0] != n.ToString());
        File.WriteAllLines(Path.Combine(state, "values"), typeAndValue == null ? lines : lines.Append($"{n} {typeAndValue}"));
    }

    /// <summary>Changes the state the dock reports (STATE/dock.json, written once it is bound); it reports it again.</summary>
    public void Change(Action<Newtonsoft.Json.Linq.JObject> change)
    {
        string path = Path.Combine(state, "dock.json");
        var dock = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
        change(dock);
        File.WriteAllText(path + ".tmp", dock.ToString());
        File.Move(path + ".tmp", path, true);
    }

    public void Dispose()
    {
        Run(null, "stop", state);
        Directory.Delete(state, true);
    }

    private string[] Lines() => File.ReadAllLines(Path.Combine(state, "values"));

    private static void Run(string? model, params string[] args)
    {
        var start = new ProcessStartInfo("bash") { ArgumentList = { Script } };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        if (model != null)
        {
            start.Environment["DOCK_MODEL"] = model;
        }
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string FindScript()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string path = Path.Combine(dir.FullName, "stubs", "DockAgent", "dock-agent.sh");
            if (File.Exists(path))
            {
                return path;
            }
        }
        throw new FileNotFoundException("stubs/DockAgent/dock-agent.sh");
    }
}
