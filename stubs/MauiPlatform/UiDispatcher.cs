// Stand-in for the MAUI platform's main thread (WinUI on the desktop, Android): one UI thread that runs
// queued work, with a SynchronizationContext so awaits come back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiPlatform;

public sealed class UiDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;

    public UiDispatcher()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { Console.WriteLine($"[ui] unhandled: {ex}"); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Gives this dispatcher on every thread, whether or not it is the UI thread, while MAUI's
    /// provider gives null on a thread that has no dispatcher of its own.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for it, awaited parts included.</summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task InvokeAsync(Action work) => InvokeAsync(() => { work(); return Task.FromResult(true); });

    private sealed class Timer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        private CancellationTokenSource? running;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => running != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var cts = running = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                do
                {
                    await Task.Delay(Interval, cts.Token);
                    dispatcher.Dispatch(() => Tick?.Invoke(this, EventArgs.Empty));
                } while (IsRepeating && !cts.IsCancellationRequested);
            }, cts.Token);
        }

        public void Stop()
        {
            running?.Cancel();
            running = null;
        }
    }
}
