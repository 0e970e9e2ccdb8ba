// Stand-in for MAUI's WinUI platform (the Linux start): starts the app headless, as the Windows head
// (src/WinUI) would, and prints each page it shows; written from MAUI's public and internal members; not MAUI's code.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using SmartDockDeploymentApp;

namespace MauiHost;

public static class Program
{
    /// <summary>
    /// Arguments: --app-data DIR (default: the app's folder under the user's data folder), --answer TEXT
    /// (repeatable: answers the alerts, action sheets and prompts in turn), --timeout SECONDS (default 120).
    /// The run ends when the app ends the process, or with code 1 at the timeout.
    /// </summary>
    public static int Main(string[] args)
    {
        var app = typeof(MauiProgram).Assembly;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), app.GetName().Name!);
        var answers = new Queue<string>();
        var timeout = 120;
        for (var i = 0; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--app-data": appData = value; break;
                case "--answer": answers.Enqueue(value); break;
                case "--timeout": timeout = int.Parse(value); break;
                default: Console.Error.WriteLine($"Unknown argument: {args[i]}"); return 2;
            }
        }
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Console.WriteLine($"Exit: {Environment.ExitCode}");
        var ui = new UiThread();
        DispatcherProvider.SetCurrent(ui);
        Essentials.Set(app, appData, ui, answers);
        Console.WriteLine($"App data: {FileSystem.Current.AppDataDirectory}");
        var host = new Host(answers, ui);
        ui.Dispatch(host.Start);
        ui.Run(TimeSpan.FromSeconds(timeout), host.Render);
        Console.WriteLine($"Timeout: the app did not end within {timeout} s");
        Environment.Exit(1);
        return 1;
    }

    /// <summary>
    /// The same platform inside the calling process (for tests): the UI thread is a thread of its own, and
    /// <paramref name="starting"/> gets the app's window before its first page is made.
    /// Returns the UI thread's dispatcher once the window is up.
    /// </summary>
    public static IDispatcher StartInProcess(string appData, Queue<string> answers, Action<Window> starting)
    {
        var started = new TaskCompletionSource<IDispatcher>();
        var thread = new Thread(() =>
        {
            var ui = new UiThread();
            DispatcherProvider.SetCurrent(ui);
            Essentials.Set(typeof(MauiProgram).Assembly, appData, ui, answers);
            var host = new Host(answers, ui, starting);
            ui.Dispatch(host.Start);
            ui.Dispatch(() => started.SetResult(ui));
            ui.Run(TimeSpan.FromDays(1), host.Render);
        }) { IsBackground = true };
        thread.Start();
        return started.Task.Result;
    }
}

/// <summary>
/// Builds the app, its window and their handlers; after each batch of UI work it "renders": the pages
/// on screen (the current Shell page, pushed and modal pages) and their views get handlers, and lists a view per item.
/// </summary>
sealed class Host(Queue<string> answers, IDispatcher ui, Action<Window>? starting = null) : IPlatformApplication
{
    static readonly MethodInfo FlushPendingActions = typeof(Page).GetMethod("FlushPendingActions", BindingFlags.NonPublic | BindingFlags.Instance)!;
    static readonly MethodInfo AddLogicalChild = typeof(Element).GetMethod("AddLogicalChild", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, [typeof(Element)])!;
    static readonly MethodInfo RemoveLogicalChild = typeof(Element).GetMethod("RemoveLogicalChild", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, [typeof(Element)])!;
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsView, List<(object Item, View View)>> realized = new();
    IMauiContext context = null!;
    Window? window;
    Page? shown;

    public IServiceProvider Services => context.Services;

    public IApplication Application { get; private set; } = null!;

    public void Start()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        context = new MauiContext(new HostServices(mauiApp.Services, Alerts.Create(answers, ui)));
        IPlatformApplication.Current = this;
        Application = context.Services.GetRequiredService<IApplication>();
        Application.Handler = new NullHandler(context);
        window = (Window)Application.CreateWindow(new ActivationState(context));
        starting?.Invoke(window);
        window.Handler = new NullHandler(context);
        var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    public void Render()
    {
        var pages = new List<Page>();
        if (window?.Page is Shell shell)
        {
            Attach(shell, false);
            if (shell.CurrentItem?.CurrentItem is { } section)
            {
                pages.Add(((IShellContentController)section.CurrentItem).GetOrCreateContent());
                pages.AddRange(section.Stack.Skip(1)!);
            }
        }
        else if (window?.Page is { } page)
            pages.Add(page);
        pages.AddRange(window?.Navigation.ModalStack ?? []);
        if (pages.LastOrDefault() is { } top && top != shown)
        {
            shown = top;
            Console.WriteLine($"Page: {Name(top)}");
        }
        foreach (var page in pages)
            Attach(page, true);
    }

    void Attach(IElement element, bool withChildren)
    {
        if (element.Handler is null)
        {
            element.Handler = new NullHandler(context);
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            // Alerts asked for while the page was made (in its Loaded or Appearing) waited for the platform.
            if (element is Page)
                FlushPendingActions.Invoke(element, [element, EventArgs.Empty]);
        }
        if (element is ItemsView { ItemTemplate: { } template } list)
            Realize(list, template);
        if (withChildren && element is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<IElement>().ToList())
                Attach(child, true);
    }

    /// <summary>
    /// A list shows one view per item, made from its item template, as the platform's list does.
    /// </summary>
    void Realize(ItemsView list, DataTemplate template)
    {
        var shown = realized.GetOrCreateValue(list);
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        if (shown.Select(s => s.Item).SequenceEqual(items))
            return;
        foreach (var (_, view) in shown)
            RemoveLogicalChild.Invoke(list, [view]);
        shown.Clear();
        foreach (var item in items)
        {
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
            var view = (View)chosen.CreateContent();
            view.BindingContext = item;
            AddLogicalChild.Invoke(list, [view]);
            shown.Add((item, view));
        }
    }

    /// <summary>
    /// A page's type; for a plain page around one view (how a popup is shown), that view's type.
    /// </summary>
    static string Name(Page page) =>
        page.GetType() == typeof(ContentPage) && page is ContentPage { Content: Layout { Count: 1 } layout }
            ? layout[0].GetType().Name
            : page.GetType().Name;
}

/// <summary>
/// The app's services, plus the alert subscription that the platform registers.
/// </summary>
sealed class HostServices(IServiceProvider services, object alerts) : IServiceProvider
{
    public object? GetService(Type serviceType) =>
        serviceType.IsInterface && serviceType.IsInstanceOfType(alerts) ? alerts : services.GetService(serviceType);
}
