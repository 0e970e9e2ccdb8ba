// Stand-in for MAUI's WinUI platform (the Linux start): the UI thread with its dispatcher, timers and
// synchronization context; written from what the app and MAUI's controls ask of a platform; not MAUI's code.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>
/// The UI thread is the thread that made this object and calls Run: it runs the posted work in order
/// and, each time the queue runs dry, lets the host render.
/// </summary>
sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread = Thread.CurrentThread;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>
    /// Runs the UI thread until the deadline; returns only then (the app ends the process itself).
    /// </summary>
    public void Run(TimeSpan timeout, Action render)
    {
        SetSynchronizationContext(this);
        var deadline = DateTime.UtcNow + timeout;
        while (queue.TryTake(out var work, Max(deadline - DateTime.UtcNow)))
        {
            work();
            if (queue.Count == 0)
                render();
        }
    }

    static TimeSpan Max(TimeSpan left) => left > TimeSpan.Zero ? left : TimeSpan.Zero;
}

/// <summary>
/// A timer whose ticks run on the UI thread.
/// </summary>
sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    Timer? timer;

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning => timer is not null;

    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        Timer? started = null;
        started = timer = new Timer(_ => ui.Dispatch(() => OnTick(started)));
        started.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    void OnTick(Timer? from)
    {
        if (from != timer)
            return;
        if (!IsRepeating)
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
