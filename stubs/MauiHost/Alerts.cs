// Stand-in for MAUI's WinUI platform (the Linux start): alerts, action sheets and prompts printed to
// standard output and answered; implements MAUI's internal alert-manager subscription; not MAUI's code.
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>
/// Answers each request, as a user would, in a later turn of the UI thread: with the next supplied
/// answer, else accepts an alert, cancels an action sheet and leaves a prompt at its initial value.
/// </summary>
class Alerts : DispatchProxy
{
    Queue<string> answers = new();
    IDispatcher ui = null!;

    public static object Create(Queue<string> answers, IDispatcher ui)
    {
        var type = typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var proxy = (Alerts)Create(type, typeof(Alerts));
        proxy.answers = answers;
        proxy.ui = ui;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (args![1])
        {
            case AlertArguments alert:
                var choice = Next() ?? alert.Accept ?? alert.Cancel;
                Print($"Alert: {alert.Title} | {alert.Message}", [alert.Accept, alert.Cancel], choice);
                ui.Dispatch(() => alert.SetResult(alert.Accept is not null && choice == alert.Accept));
                break;
            case ActionSheetArguments sheet:
                var button = Next() ?? sheet.Cancel;
                Print($"Action sheet: {sheet.Title}", [.. sheet.Buttons, sheet.Destruction, sheet.Cancel], button);
                ui.Dispatch(() => sheet.SetResult(button));
                break;
            case PromptArguments prompt:
                var text = Next() ?? prompt.InitialValue;
                Print($"Prompt: {prompt.Title} | {prompt.Message}", [prompt.Accept, prompt.Cancel], text);
                ui.Dispatch(() => prompt.SetResult(text == prompt.Cancel ? null : text));
                break;
        }
        return null;
    }

    string? Next() => answers.TryDequeue(out var answer) ? answer : null;

    static void Print(string request, string?[] buttons, string? answer) =>
        Console.WriteLine($"{request} [{string.Join(" / ", buttons.Where(b => b is not null))}] -> {answer}");
}
