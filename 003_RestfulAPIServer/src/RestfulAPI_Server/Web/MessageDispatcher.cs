using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace RestfulAPI_Server.Web;

/// <summary>
/// Dispatches messages to registered actions.
/// </summary>
public class MessageDispatcher
{
    public void DispatchMessage(string message)
    {
        lock (_lock)
        {
            foreach (var action in _actions)
            {
                action(message);
            }
        }
    }
    public void Register(Action<string> action)
    {
        lock (_lock)
        {
            _actions.Add(action);
        }
    }
    private readonly object _lock = new();
    private readonly List<Action<string>> _actions = new();
}
