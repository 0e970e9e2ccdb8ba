using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace RestfulAPI_Server.Web;

public sealed record LogRecord(LogLevel LogLevel, string Message, Exception? Exception);

/// <summary>
/// 自定義的Log紀錄，負責把Log轉發給已註冊的回呼。<br/>
/// Custom logging provider that forwards log records to registered callbacks.
/// </summary>
public class CallbackLoggerProvider : ILoggerProvider
{
    private void OnLog(LogRecord logRecord)
    {
        lock (_lock)
        {
            foreach (var action in _actions)
            {
                action(logRecord);
            }
        }
    }
    public void Register(Action<LogRecord> action)
    {
        lock (_lock)
        {
            _actions.Add(action);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new CallbackLogger(this);
    }

    public void Dispose()
    {
    }
    private readonly object _lock = new();
    private readonly List<Action<LogRecord>> _actions = new();

    /// <summary>
    /// Inspired by the XunitLoggerProvider of ASP.NET Core:<br/>
    /// https://github.com/dotnet/aspnetcore/blob/2b925e528bd0e20f594f39afa0c7ae68e88e4925/src/Testing/src/xunit/XunitLoggerProvider.cs
    /// </summary>
    [UnsupportedOSPlatform("browser")]
    private sealed class CallbackLogger : ILogger
    {
        private readonly CallbackLoggerProvider _provider;

        public CallbackLogger(CallbackLoggerProvider provider)
        {
            _provider = provider;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Called when the logging method is called.<br/>
        /// Collects info inside the LogRecord.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            LogRecord logRecord = new LogRecord(logLevel, formatter(state, exception), exception);
            _provider.OnLog(logRecord);
        }
    }
}
