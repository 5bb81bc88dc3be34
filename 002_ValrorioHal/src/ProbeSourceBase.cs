using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;

namespace Valrorio.Hal;

/// <summary>
/// Shared shell for a probe source: the one place where the reader thread is owned, closeness is
/// enforced, the hand-off queue is drained not copied, and host time is taken since the stream opened.
///
/// Nothing here is shared state the UI reads. It queues; the UI drains on a tick.
/// </summary>
public abstract class ProbeSourceBase : IProbeSource, IDisposable
{
    private const int ReadBufferSize = 4096;
    /// A DoS/memory bound only. Never the product's display/figure limit.
    public const int MaxQueuedSamples = 200_000;
    private const int StopJoinMs = 500;
    /// Long enough for transient read faults, short enough to fail softly and let the caller reconnect.
    private const int MaxConsecutiveReadFaults = 5;
    private const int IdleSleepMs = 2;
    private readonly IByteStream _stream;
    private readonly byte[] _readBuffer = new byte[ReadBufferSize];
    private readonly ConcurrentQueue<ProbeSample> _queue = new();
    /// <summary>The thread doing the reading right now. Volatile on purpose: the reader loop checks it
    /// to know whether it is still the current reader.</summary>
    private volatile Thread? _thread;
    /// <summary>The most recently started reader, including one that did not stop in time. Unlike _thread this
    /// is NOT cleared when Close gives up on the thread — the next Open needs to know it is not free.</summary>
    private volatile Thread? _startedThread;
    private volatile bool _reading;
    private int _queued;
    private long _openTimestamp;
    private volatile ProbeCapabilities _capabilities = ProbeCapabilities.None();
    private int _consumeErrorCount;
    private volatile Exception? _lastConsumeError;
    private int _dropped;
    private volatile bool _readerAbandoned;
    private EventHandler<ProbeErrorEventArgs>? _error;
    private EventHandler<ProbeStatusEventArgs>? _statusChanged;
    private EventHandler<ProbeCapabilitiesEventArgs>? _capabilitiesChanged;

    protected ProbeSourceBase(IByteStream byteStream)
    {
        _stream = byteStream ?? throw new ArgumentNullException(nameof(byteStream));
    }

    public event EventHandler<ProbeErrorEventArgs>? Error
    {
        add
        {
            // The loop is a lock-free add: it retries until no other thread swapped the handler
            // list in between.
            EventHandler<ProbeErrorEventArgs>? current = _error, previous;
            do
            {
                previous = current;
                EventHandler<ProbeErrorEventArgs>? desired = (EventHandler<ProbeErrorEventArgs>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref _error, desired, previous);
            }
            while ((object?)current != previous);
        }
        remove
        {
            EventHandler<ProbeErrorEventArgs>? current = _error, previous;
            do
            {
                previous = current;
                EventHandler<ProbeErrorEventArgs>? desired = (EventHandler<ProbeErrorEventArgs>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref _error, desired, previous);
            }
            while ((object?)current != previous);
        }
    }

    public event EventHandler<ProbeStatusEventArgs>? StatusChanged
    {
        add
        {
            EventHandler<ProbeStatusEventArgs>? current = _statusChanged, previous;
            do
            {
                previous = current;
                EventHandler<ProbeStatusEventArgs>? desired = (EventHandler<ProbeStatusEventArgs>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref _statusChanged, desired, previous);
            }
            while ((object?)current != previous);
        }
        remove
        {
            EventHandler<ProbeStatusEventArgs>? current = _statusChanged, previous;
            do
            {
                previous = current;
                EventHandler<ProbeStatusEventArgs>? desired = (EventHandler<ProbeStatusEventArgs>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref _statusChanged, desired, previous);
            }
            while ((object?)current != previous);
        }
    }

    public event EventHandler<ProbeCapabilitiesEventArgs>? CapabilitiesChanged
    {
        add
        {
            EventHandler<ProbeCapabilitiesEventArgs>? current = _capabilitiesChanged, previous;
            do
            {
                previous = current;
                EventHandler<ProbeCapabilitiesEventArgs>? desired = (EventHandler<ProbeCapabilitiesEventArgs>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref _capabilitiesChanged, desired, previous);
            }
            while ((object?)current != previous);
        }
        remove
        {
            EventHandler<ProbeCapabilitiesEventArgs>? current = _capabilitiesChanged, previous;
            do
            {
                previous = current;
                EventHandler<ProbeCapabilitiesEventArgs>? desired = (EventHandler<ProbeCapabilitiesEventArgs>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref _capabilitiesChanged, desired, previous);
            }
            while ((object?)current != previous);
        }
    }

    public bool IsConnected => _stream is { IsOpen: true };

    public ProbeCapabilities Capabilities => _capabilities;

    public int QueuedCount => Volatile.Read(ref _queued);

    public int ConsumeErrors => _consumeErrorCount;

    public Exception? LastConsumeError => _lastConsumeError;

    /// Samples the product could not keep up with. The hand-off routine DROPS THE OLDEST, and counts it.
    public int DroppedSamples => _dropped;

    public bool ReaderThreadAbandoned => _readerAbandoned;

    protected IByteStream Stream => _stream;

    /// Host seconds since Open; 0 while closed.
    protected double HostSeconds
    {
        get
        {
            long opened = Interlocked.Read(ref _openTimestamp);
            if (opened == 0)
            {
                return 0.0;
            }

            return (Stopwatch.GetTimestamp() - opened) / (double)Stopwatch.Frequency;
        }
    }

    public void Open()
    {
        // One stream, one reader. Make sure any previous reader is really gone first.
        Close();

        Thread? previous = _startedThread;
        if (previous is { IsAlive: false })
        {
            _startedThread = null;
            previous = null;
            _readerAbandoned = false;
        }

        // Open itself called Close above, so a live _startedThread here is one that Close could
        // not stop.
        if (previous is { IsAlive: true } && previous != Thread.CurrentThread)
        {
            // Starting another reader would put two threads on one stream. Refuse; the caller gets an
            // exception instead of two threads on one stream.
            throw new InvalidOperationException("The previous reader thread has not stopped. The stream was not opened, to keep two readers from running at once. This source instance cannot be used again while that thread hangs — create a new instance.");
        }

        _stream.Open();
        // Samples left from an earlier session are discarded so the UI never sees them under the
        // new open timestamp.
        this.AutoClear();
        Interlocked.Exchange(ref _openTimestamp, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref _consumeErrorCount, 0);
        Interlocked.Exchange(ref _dropped, 0);
        _lastConsumeError = null;
        this.OnStreamOpened();

        // _reading must be true before Start; otherwise ReadLoop could see false and exit at once.
        _reading = true;
        Thread reader = new(this.ReadLoop)
        {
            IsBackground = true,
            Name = $"Valrorio.ProbeRead"
        };
        // _thread is set before Start because ReadLoop exits as soon as _thread is not its own
        // thread.
        _thread = reader;
        _startedThread = reader;
        reader.Start();
    }

    public void Close()
    {
        _reading = false;

        Thread? readerToJoin = _thread;
        // The field is cleared before joining, so a reader that wakes up later sees it is no
        // longer current and stops.
        _thread = null;

        // A reader thread calling Close on itself must not join itself, since that would deadlock.
        if (readerToJoin is { } && readerToJoin != Thread.CurrentThread && readerToJoin.IsAlive)
        {
            if (!readerToJoin.Join(StopJoinMs))
            {
                // Short grace period: close the stream first so the blocked read can return promptly.
                try { _stream.Close(); } catch { }
                readerToJoin.Join(StopJoinMs);
            }

            // Still alive after a close grace period: the reader cannot stop, and the next Open would start
            // a second thread on the same stream. Record it so Open can refuse rather than corrupt reads.
            if (readerToJoin.IsAlive)
            {
                _readerAbandoned = true;
            }
        }

        // The stream is closed again in every case, including the one where the reader joined
        // cleanly within the first wait.
        try { _stream.Close(); } catch { }

        Interlocked.Exchange(ref _openTimestamp, 0L);
        this.AutoClear();
        this.OnStreamClosed();
    }

    public int Drain(IList<ProbeSample> destination, int maxCount)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        int drained = 0;
        while (drained < maxCount && _queue.TryDequeue(out ProbeSample sample))
        {
            destination.Add(sample);
            drained++;
        }

        if (drained > 0)
        {
            // The counter is adjusted once per batch. It can briefly lag the queue, which affects
            // only the drop bound check.
            Interlocked.Add(ref _queued, -drained);
        }

        return drained;
    }

    protected void Enqueue(ProbeSample sample)
    {
        // This check and the dequeue are not atomic with Drain, so the queue can go slightly past
        // the cap under contention. The cap is only a memory bound.
        if (Volatile.Read(ref _queued) >= MaxQueuedSamples && _queue.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queued);
            Interlocked.Increment(ref _dropped);
        }

        _queue.Enqueue(sample);
        Interlocked.Increment(ref _queued);
    }

    protected void SetCapabilities(ProbeCapabilities value)
    {
        // A null value falls back to no capabilities.
        this._capabilities = value ?? ProbeCapabilities.None();
        this._capabilitiesChanged?.Invoke(this, new ProbeCapabilitiesEventArgs(_capabilities));
    }

    protected void RaiseStatus(ProbeStatusFlags flags)
    {
        this._statusChanged?.Invoke(this, new ProbeStatusEventArgs(flags));
    }

    protected void RaiseError(Exception error, bool fatal)
    {
        this._error?.Invoke(this, new ProbeErrorEventArgs(error, fatal));
    }

    private void AutoClear()
    {
        while (_queue.TryDequeue(out _))
        {
        }

        Interlocked.Exchange(ref _queued, 0);
    }

    private void ReadLoop()
    {
        Thread thisThread = Thread.CurrentThread;
        int consecutiveFaults = 0;

        // The identity check stops an old reader even if a later Open has set _reading back to
        // true.
        while (_reading && _thread == thisThread)
        {
            int count;
            try
            {
                if (!_stream.IsOpen)
                {
                    break;
                }

                count = _stream.Read(_readBuffer, 0, _readBuffer.Length);
            }
            catch (Exception ex)
            {
                // Faults that arrive after Close cleared the flags count as shutdown, not as read
                // errors.
                if (!_reading || _thread != thisThread)
                {
                    // The read can fault during a normal Close.
                    break;
                }

                consecutiveFaults++;
                if (consecutiveFaults >= MaxConsecutiveReadFaults)
                {
                    // After five faults in a row the loop stops for good and reports a fatal
                    // error. A single good read resets the count.
                    _reading = false;
                    this.RaiseError(ex, true);
                    break;
                }

                Thread.Sleep(20);
                continue;
            }

            if (count <= 0)
            {
                // Nothing read. Yield instead of spinning.
                Thread.Sleep(IdleSleepMs);
                continue;
            }

            // A successful read ends the run of faults, even if Consume throws afterward.
            consecutiveFaults = 0;
            try
            {
                this.Consume(_readBuffer, count);
            }
            catch (Exception consumeError)
            {
                // The consumer's failure is counted and kept; the reader goes on.
                Interlocked.Increment(ref _consumeErrorCount);
                _lastConsumeError = consumeError;
            }
        }
    }

    protected virtual void OnStreamOpened()
    {
    }

    protected virtual void OnStreamClosed()
    {
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Close();
            // A hung reader may still be inside Read, so the stream is left undisposed rather than
            // pulled out from under it.
            if (_readerAbandoned)
            {
                // Do not dispose a stream a hung reader thread is still blocked in.
                return;
            }

            try { _stream.Dispose(); } catch { }
        }
    }

    /// <summary>The consumer. Runs on the reader thread.</summary>
    protected abstract void Consume(byte[] buffer, int count);
}
