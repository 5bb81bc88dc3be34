// Stands in for the WinUI UI thread's dispatcher: a work queue that the headless host's thread runs, given to
// MAUI through DispatcherProvider.SetCurrent, and as the thread's SynchronizationContext so awaits come back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Valrorio.Stubs.Host;

internal sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly Thread utas;
    internal readonly BlockingCollection<Action> Antrean = new();

    internal HostDispatcher(Thread utas) { this.utas = utas; }

    public bool IsDispatchRequired => Thread.CurrentThread != utas;

    public bool Dispatch(Action action)
    {
        Antrean.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Pewaktu(this);

    public IDispatcher? GetForCurrentThread() => Thread.CurrentThread == utas ? this : null;

    /// <summary>Posts to the queue, so an await on the host thread resumes on it.</summary>
    internal sealed class Konteks(HostDispatcher d) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback cb, object? state) => d.Dispatch(() => cb(state));
        public override void Send(SendOrPostCallback cb, object? state)
        {
            if (!d.IsDispatchRequired) { cb(state); return; }
            using var selesai = new ManualResetEventSlim();
            d.Dispatch(() => { try { cb(state); } finally { selesai.Set(); } });
            selesai.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>A timer whose ticks run on the host thread.</summary>
    private sealed class Pewaktu(HostDispatcher d) : IDispatcherTimer
    {
        private Timer? timer;
        private int generasi, antre;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            int g = ++generasi;
            var jarak = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            timer = new Timer(_ =>
            {
                // Like the platform's timer, a tick waits on the queue at most once: ticks don't pile up behind slow work.
                if (Interlocked.Exchange(ref antre, 1) == 1) return;
                d.Dispatch(() =>
                {
                    antre = 0;
                    // A tick queued before Stop or a restart is dropped.
                    if (g != generasi || timer is null) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                });
            }, null, jarak, IsRepeating ? jarak : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            generasi++;
            timer?.Dispose();
            timer = null;
        }
    }
}
