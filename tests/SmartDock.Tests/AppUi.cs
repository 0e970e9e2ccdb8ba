using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Pages.Gen2;
using SmartDockDeploymentApp.Utils;

namespace SmartDock.Tests;

/// <summary>
/// The app's pages in this process, on the Linux start's platform (stubs/MauiHost) with one UI thread
/// for the run. Each test shows its pages in a Shell of its own and works them on the UI thread.
/// </summary>
internal static class AppUi
{
    /// <summary>Answers for the next alerts, as the host takes them (see stubs/MauiHost/Alerts.cs).</summary>
    public static readonly Queue<string> Answers = new();

    private static readonly Lazy<IDispatcher> _ui = new(() =>
    {
        var ui = MauiHost.Program.StartInProcess(TestApp.AppData, Answers, () => new ContentPage());
        // What App's constructor gives the pages: the brand's wording and the UI strings.
        ui.DispatchAsync(() =>
        {
            UserInterfaceFunction.WelcomPageWording1 = JsonConvert.DeserializeObject<WelcomPageWording>(BrandManager.Get_WelcomPageWording())!;
            App.LocManager.LoadCulture("en-US");
        }).Wait();
        return ui;
    });

    public static Task<T> Run<T>(Func<Task<T>> work) => _ui.Value.DispatchAsync(work);

    public static Task<T> Run<T>(Func<T> work) => _ui.Value.DispatchAsync(work);

    public static Task Run(Action work) => _ui.Value.DispatchAsync(work);

    /// <summary>
    /// Shows a Shell of these routes, each registered as AppShell registers its routes; returns once the first
    /// route's page is on screen.
    /// </summary>
    public static async Task ShowAsync(params (string Route, Type Page)[] routes)
    {
        var shell = await Run(() =>
        {
            var shell = new Shell();
            foreach (var (route, page) in routes)
            {
                Routing.RegisterRoute(route, page);
                shell.Items.Add(new ShellContent { Route = route, ContentTemplate = new DataTemplate(page) });
            }
            Application.Current!.Windows[0].Page = shell;
            return shell;
        });
        await UntilAsync(() => shell.CurrentPage, "the first page");
    }

    /// <summary>Waits until the UI thread finds something.</summary>
    public static async Task<T> UntilAsync<T>(Func<T?> find, string what) where T : class
    {
        for (var waited = 0; ; waited += 50)
        {
            if (await Run(find) is { } found)
            {
                return found;
            }
            Assert.True(waited < 20000, "Timed out waiting for " + what);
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
