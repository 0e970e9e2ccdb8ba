using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MQTTnet.Samples.Server;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp;
using SmartDockDeploymentApp.Models;
using SmartDockDeploymentApp.Pages.OSD;
using SmartDockShared.Models;
using SmartDockShared.Snmp;

namespace SmartDock.Tests;

/// <summary>
/// Two dock stand-ins at 127.0.0.91-92, bound through the SDK and online on the broker, with OSD on
/// (as the licence's brand gives it). Each votes the option in its state folder's osd-vote.
/// </summary>
public sealed class OSDDocks() : StandInDocks(91, 2)
{
    public override async Task InitializeAsync()
    {
        SimulationDatabase.OSDEnable = true;
        await base.InitializeAsync();
    }
}

public class OSDPageTests(OSDDocks docks) : IClassFixture<OSDDocks>
{
    private static OSDTaskModel[] Tasks => [.. App.OSDViewModel1.TaskList];

    private static async Task<OSDPage> PageAsync()
    {
        var page = await AppUi.GoToAsync<OSDPage>("//OSDPage");
        await AppUi.UntilAsync(() => page.IsLoaded ? page : null, "the OSD page loaded");
        return page;
    }

    /// <summary>The card of the named task: its status title and counts, as the page shows them.</summary>
    private static string? Card(OSDPage page, string name) =>
        ((IVisualTreeElement)page.FindByName<CollectionView>("TaskList")).GetVisualChildren().OfType<Grid>()
            .Where(row => row.BindingContext is OSDTaskModel task && task.TaskName == name)
            .Select(row => string.Join(" | ", row.Children.OfType<Label>().Select(label => label.FormattedText?.ToString() ?? label.Text)))
            .SingleOrDefault();

    private static Task<string> CardAsync(OSDPage page, string name, string shows) =>
        AppUi.UntilAsync(() => Card(page, name) is { } card && card.Contains(shows) ? card : null, $"the card of {name} showing {shows}");

    private static Task ClickCardAsync(OSDPage page, string name, string button) => AppUi.Run(() =>
        ((IButton)((IVisualTreeElement)page.FindByName<CollectionView>("TaskList")).GetVisualChildren().OfType<Grid>()
            .Single(row => row.BindingContext is OSDTaskModel task && task.TaskName == name)
            .Children.OfType<Button>().Single(b => b.Text == button)).Clicked());

    private static Task<T> PopupAsync<T>() where T : Element => AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack
        .SelectMany(page => page.GetVisualTreeDescendants()).OfType<T>().LastOrDefault(), typeof(T).Name);

    /// <summary>New Task, the Voting card, then the editor (after the loading popup has closed itself).</summary>
    private static async Task<OSDTaskPopupPage> NewVotingTaskAsync(OSDPage page)
    {
        await AppUi.ClickAsync(page.FindByName<Button>("btn_NewTask"));
        var types = await PopupAsync<OSDTaskTypeSelectionPopup>();
        await AppUi.Run(() =>
        {
            var card = types.GetVisualTreeDescendants().OfType<Grid>()
                .Single(grid => grid.GestureRecognizers.Count > 0 && grid.GetVisualTreeDescendants().OfType<Label>().Any(label => label.Text == "Voting"));
            var tap = card.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
            send.Invoke(tap, [card, .. send.GetParameters().Skip(1).Select(p => p.DefaultValue)]);
        });
        return await PopupAsync<OSDTaskPopupPage>();
    }

    /// <summary>Names the task, sets its timeout in seconds, ticks these docks only and clicks Send.</summary>
    private static async Task SendAsync(OSDTaskPopupPage editor, string name, int timeout, params Dock[] targets)
    {
        await AppUi.Run(() =>
        {
            editor.FindByName<Entry>("ent_TaskName").Text = name;
            editor.FindByName<Entry>("ent_Timeout").Text = timeout.ToString();
            foreach (var row in ((IVisualTreeElement)editor.FindByName<CollectionView>("DockList")).GetVisualChildren().OfType<Grid>())
            {
                row.Children.OfType<CheckBox>().Single().IsChecked = targets.Any(d => d.UUID == ((OSD_Dock)row.BindingContext).UUID);
            }
            ((IButton)editor.FindByName<Button>("btn_OK")).Clicked();
        });
    }

    private void Vote(int agent, string option) => File.WriteAllText(Path.Combine(docks.Agents[agent].State, "osd-vote"), option);

    /// <summary>
    /// A voting task sent to both docks: both ACK and vote, the card shows the counts and final
    /// results, the read-only view shows each dock's vote; the list comes back from its file.
    /// </summary>
    [Fact]
    public async Task TaskForTwoDocksRecordsAcksAndVotesAndReloads()
    {
        Vote(0, "2");
        Vote(1, "3");
        var page = await PageAsync();
        await SendAsync(await NewVotingTaskAsync(page), "Poll", 600, docks.Docks);

        string card = await CardAsync(page, "Poll", "responded: 2");
        Assert.Equal("Poll | FINAL RESULTS | Docks: 2, waiting: 0, received: 0, responded: 2, error: 0", card);

        await ClickCardAsync(page, "Poll", "View Results");
        var view = await PopupAsync<OSDTaskPopupPage>();
        string[] votes = await AppUi.Run(() => ((IVisualTreeElement)view.FindByName<CollectionView>("DockList")).GetVisualChildren().OfType<Grid>()
            .Select(row => string.Join(" ", row.Children.OfType<Label>().Skip(2).Select(label => label.Text))).Where(row => row.StartsWith("127.0.0.9")).Order().ToArray());
        Assert.Equal(["127.0.0.91 Responded 2", "127.0.0.92 Responded 3"], votes);
        Assert.False(await AppUi.Run(() => view.FindByName<Entry>("ent_TaskName").IsEnabled));
        await AppUi.Run(() => ((IButton)view.FindByName<Button>("btn_Cancel")).Clicked());

        // The view model's list as its constructor loads it from the file.
        string id = Tasks.Single(t => t.TaskName == "Poll").ID;
        await AppUi.Run(() =>
        {
            App.OSDViewModel1.TaskList = [];
            App.OSDViewModel1.LoadTasks();
            App.OSDViewModel1.PageSwitcherEntry();
        });
        Assert.Equal(id, Tasks.Single(t => t.TaskName == "Poll").ID);
        Assert.Equal(card, await CardAsync(page, "Poll", "responded: 2"));
    }

    /// <summary>Cancel in the editor adds no task and sends nothing.</summary>
    [Fact]
    public async Task CancelInTheEditorAddsNothing()
    {
        var page = await PageAsync();
        int count = Tasks.Length;
        var editor = await NewVotingTaskAsync(page);
        await AppUi.Run(() => ((IButton)editor.FindByName<Button>("btn_Cancel")).Clicked());
        await AppUi.UntilAsync(() => Application.Current!.Windows[0].Navigation.ModalStack.Count == 0 ? "" : null, "the editor closed");
        Assert.Equal(count, Tasks.Length);
    }

    /// <summary>The device page's OSD tab opens the page; its Device tab goes back.</summary>
    [Fact]
    public async Task TabsGoToTheOSDPageAndBack()
    {
        var home = await AppUi.GoToAsync<SmartDockDeploymentApp.Pages.Device.DevicesPage>("//Home");
        await Task.Delay(200);
        await AppUi.ClickAsync(home.FindByName<Button>("btn_TabOSD"));
        var page = await AppUi.UntilAsync(() => Shell.Current.CurrentPage as OSDPage, "the OSD page");
        await Task.Delay(200);
        await AppUi.ClickAsync(page.FindByName<Button>("btn_TabDevice"));
        await AppUi.UntilAsync(() => Shell.Current.CurrentPage as SmartDockDeploymentApp.Pages.Device.DevicesPage, "the device page");
    }

    /// <summary>Duplicate sends a fresh copy under a _Copy name; Delete removes a task from the list and its file.</summary>
    [Fact]
    public async Task DuplicateSendsACopyAndDeleteRemovesIt()
    {
        Vote(0, "1");
        Vote(1, "1");
        var page = await PageAsync();
        await SendAsync(await NewVotingTaskAsync(page), "Lunch", 600, docks.Docks[0]);
        await CardAsync(page, "Lunch", "responded: 1");

        await ClickCardAsync(page, "Lunch", "Duplicate");
        Assert.Equal("Lunch_Copy | FINAL RESULTS | Docks: 1, waiting: 0, received: 0, responded: 1, error: 0",
            await CardAsync(page, "Lunch_Copy", "responded: 1"));
        Assert.NotEqual(Tasks.Single(t => t.TaskName == "Lunch").ID, Tasks.Single(t => t.TaskName == "Lunch_Copy").ID);

        await ClickCardAsync(page, "Lunch", "Delete");
        await AppUi.UntilAsync(() => Card(page, "Lunch") == null ? "" : null, "the card gone");
        Assert.DoesNotContain(Tasks, t => t.TaskName == "Lunch");
        string file = File.ReadAllText(Path.Combine(SimulationDatabase.DB_BaseFolder_Path, "ServerData", "OSDData.json"));
        Assert.DoesNotContain("\"Lunch\"", file);
        Assert.Contains("\"Lunch_Copy\"", file);
    }

    /// <summary>
    /// With the Expo API on, a task posted to /OSDTask (docks named by their REST ids, as
    /// /ConnectedDocks lists them) is added, sent and answered; with it off the post is refused.
    /// </summary>
    [Fact]
    public async Task TaskPostedToOSDTaskIsSentAndAnswered()
    {
        Vote(0, "1");
        Vote(1, "2");
        var page = await PageAsync();
        var posted = new
        {
            TaskName = "Expo poll",
            CurrentTemplateType = "Voting",
            MainTitle = "Lunch?",
            TaskTimeoutSpeed = "Fast",
            OSD_Labels = new[] { new { Text = "Pizza", IsVisible = true }, new { Text = "Salad", IsVisible = true } },
            OSD_Buttons = new[] { new { Text = "", IsVisible = true }, new { Text = "", IsVisible = true } },
            TargetDeviceUUIDs = docks.Docks.Select(d => d.Id).ToArray(),
            OSD_Docks = docks.Docks.Select(d => new { UUID = d.Id, Name = d.Name, Selected = true, Status = "Selected" }).ToArray(),
        };
        using var client = TestApp.Client();
        SimulationDatabase.ExpoAPIEnable = false;
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/OSDTask", posted)).StatusCode);
        SimulationDatabase.ExpoAPIEnable = true;
        try
        {
            (await client.PostAsJsonAsync("/OSDTask", posted)).EnsureSuccessStatusCode();
        }
        finally
        {
            SimulationDatabase.ExpoAPIEnable = false;
        }

        await CardAsync(page, "Expo poll", "responded: 2");
        var task = Tasks.Single(t => t.TaskName == "Expo poll");
        Assert.Equal(600, task.TaskTimeout);
        Assert.Equal(docks.Docks.Select(d => d.UUID), task.TargetDeviceUUIDs);
        Assert.Equal([1, 1], task.OSD_Labels.Select(l => l.VoteCount));
    }

    /// <summary>
    /// A dock that neither ACKs nor answers gets the one resend (10 s after sending), a dock that
    /// only ACKs gets none; both are marked Timeout once the task's own timeout, set short in the
    /// editor, has passed, and the task ends.
    /// </summary>
    [Fact]
    public async Task SilentDockGetsOneResendThenTimesOut()
    {
        Vote(0, "ack");
        Vote(1, "none");
        try
        {
            var page = await PageAsync();
            await SendAsync(await NewVotingTaskAsync(page), "Silent", 14, docks.Docks);
            await CardAsync(page, "Silent", "waiting: 1, received: 1, responded: 0");
            var task = Tasks.Single(t => t.TaskName == "Silent");

            await AppUi.UntilAsync(() => Taken(1, task.ID) == 2 ? "" : null, "the silent dock taking the task again");
            Assert.Equal(1, Taken(0, task.ID));
            Assert.Equal("Silent | FINAL RESULTS | Docks: 2, waiting: 0, received: 0, responded: 0, error: 0", await CardAsync(page, "Silent", "FINAL"));
            Assert.Equal([Dock_OSD_Status.Timeout, Dock_OSD_Status.Timeout], task.OSD_Docks.Where(d => d.Selected).Select(d => d.Status));
            Assert.Equal((1, 1, 2), (task.ResendCount, Taken(0, task.ID), Taken(1, task.ID)));
        }
        finally
        {
            Vote(0, "1");
            Vote(1, "1");
        }
    }

    /// <summary>How many times the dock stand-in took this task (its state folder's osd-tasks, one id a line).</summary>
    private int Taken(int agent, string id)
    {
        string path = Path.Combine(docks.Agents[agent].State, "osd-tasks");
        return File.Exists(path) ? File.ReadAllLines(path).Count(line => line == id) : 0;
    }
}
