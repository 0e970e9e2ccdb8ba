using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using MQTTnet.Samples.Server;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Pages;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;

namespace SmartDock.Tests;

/// <summary>
/// The app's pages in this process, on the Linux start's platform (stubs/MauiHost) with one UI thread
/// and one app Shell for the run; tests work its pages on the UI thread.
/// </summary>
internal static class AppUi
{
    /// <summary>Answers for the next alerts, as the host takes them (see stubs/MauiHost/Alerts.cs).</summary>
    public static readonly Queue<string> Answers = new();

    private static readonly StringWriter output = new();

    /// <summary>The console's writer: each write holds its lock, so reading the text takes it too.</summary>
    private static readonly TextWriter console = TextWriter.Synchronized(output);

    private static readonly Lazy<IDispatcher> _ui = new(() =>
    {
        // The run's own network comes first, so that the certificate the app makes names its address.
        TestNet.Create();
        Console.SetOut(console);
        var ui = MauiHost.Program.StartInProcess(Directory.CreateTempSubdirectory("smartdock-tests-").FullName, Answers, window =>
        {
            // The Welcome page's licence check ends the process here: the app's Shell goes on without it.
            var shell = (Shell)window.Page!;
            shell.Items.Remove(shell.Items.Single(item => item.CurrentItem.CurrentItem.Route == "WelcomePage"));
        });
        App.StartupTask.Wait();
        Assert.True(App.StartupError == "", App.StartupError);
        return ui;
    });

    private static readonly Lazy<Task> _started = new(() => Task.Run(StartAsync));

    /// <summary>The app's folder, where its database and store are, as App's constructor made them.</summary>
    public static string AppDir
    {
        get
        {
            _ = _ui.Value;
            return Path.Combine(FileSystem.Current.AppDataDirectory, AppInfo.Current.Name);
        }
    }

    /// <summary>What the host printed: pages shown, alerts with their answers, toasts.</summary>
    public static string Output
    {
        get
        {
            lock (console)
            {
                return output.ToString();
            }
        }
    }

    /// <summary>
    /// The app, started once a run as a user starts it behind a valid licence: its own AppShell less
    /// the Welcome page, what the Welcome page sets, then the Start page: Continue with no interface chosen, then the run's own interface and Continue.
    /// Done when the device page is shown and the SDK's client is on the broker.
    /// </summary>
    public static Task Started => _started.Value;

    public static Task<T> Run<T>(Func<Task<T>> work) => _ui.Value.DispatchAsync(work);

    public static Task<T> Run<T>(Func<T> work) => _ui.Value.DispatchAsync(work);

    public static Task Run(Func<Task> work) => _ui.Value.DispatchAsync(work);

    public static Task Run(Action work) => _ui.Value.DispatchAsync(work);

    private static async Task StartAsync()
    {
        await Run(() => Server_Simple_Samples._mainThreadContext = SynchronizationContext.Current);
        // The Welcome page's Start checks the PIN first: none is kept, and this brand asks for none.
        await Run(() => PinCheck.PinCheckProcess());
        var start = await GoToAsync<StartPage>("//StartPage");
        await ClickAsync(start.FindByName<Button>("GotoMainButton"));
        await UntilAsync(() => Output.Contains("Alert:  | Please select a network interface.") ? start : null, "the alert of Continue with no interface");

        await Run(() => start.GetVisualTreeDescendants().OfType<CheckBox>()
            .Single(box => box.BindingContext is Custom_IP2 item && item.IPAddress.Equals(TestNet.Address)).IsChecked = true);
        await ClickAsync(start.FindByName<Button>("GotoMainButton"));
        await UntilAsync(() => Shell.Current.CurrentPage as DevicesPage, "the device page");
        await UntilAsync(() => Server_Simple_Samples.MQTT_Client_List.Contains(Server_Simple_Samples.AppOwnClientId) ? "" : null, "the SDK's client on the broker");
    }

    /// <summary>Goes to a Shell route, as the app's own navigation does, and returns its page once shown.</summary>
    public static async Task<T> GoToAsync<T>(string route) where T : Page
    {
        await Run(() => Shell.Current.GoToAsync(route));
        return await UntilAsync(() => Shell.Current.CurrentPage as T, route);
    }

    /// <summary>Clicks a button, as a user does.</summary>
    public static Task ClickAsync(Button button) => Run(() => ((IButton)button).Clicked());

    /// <summary>Waits until the UI thread finds something.</summary>
    public static async Task<T> UntilAsync<T>(Func<T?> find, string what) where T : class
    {
        for (var waited = 0; ; waited += 50)
        {
            if (await Run(find) is { } found)
            {
                return found;
            }
            Assert.True(waited < 30000, "Timed out waiting for " + what + Environment.NewLine + Output);
            await Task.Delay(50);
        }
    }

    /// <summary>Types the PIN into the PIN popup showing this message and clicks its OK button, as a user does.</summary>
    public static async Task EnterPinAsync(string message, string pin)
    {
        var popup = await UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
            .SelectMany(page => page.GetVisualTreeDescendants()).OfType<PinEntryPage>()
            .FirstOrDefault(p => p.FindByName<Label>("MessageLabel").Text == message), "the PIN popup: " + message);
        await Run(() =>
        {
            popup.FindByName<Entry>("PinEntry").Text = pin;
            ((IButton)popup.FindByName<Button>("btn_OK")).Clicked();
        });
    }
}
