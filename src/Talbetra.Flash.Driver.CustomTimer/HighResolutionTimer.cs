/*
 * Raises Elapsed at a fixed interval from its own background thread, timed by a Stopwatch. Start
 * and Stop change the running flag and the stored thread under a lock, and the loop keeps going
 * only while the flag is set and it is still the stored thread. Ticks fall at fixed offsets from
 * the moment the thread starts.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Talbetra.Flash.Driver.CustomTimer;

public class HighResolutionTimerElapsedEventArgs : EventArgs
{
}

/// <summary>
///     Raises <see cref="Elapsed" /> every interval, timed by a stopwatch on its own thread.
/// </summary>
public class HighResolutionTimer
{
    private readonly object _sync = new();
    private readonly double _intervalMilliseconds;
    private volatile bool _isRunning;
    private Thread _thread;

    public HighResolutionTimer(double intervalMilliseconds)
    {
        _intervalMilliseconds = intervalMilliseconds;
    }

    public event EventHandler<HighResolutionTimerElapsedEventArgs> Elapsed;

    public bool IsRunning => _isRunning;

    public void Start()
    {
        lock (_sync)
        {
            if (_isRunning)
            {
                return;
            }

            _isRunning = true;
            _thread = new Thread(Run) { IsBackground = true, Name = nameof(HighResolutionTimer) };
            _thread.Start();
        }
    }

    /// <summary>
    ///     Stops the timer; with <paramref name="elapsedLastCycle" /> the cycle begun last counts as elapsed.
    /// </summary>
    public void Stop(bool elapsedLastCycle = false)
    {
        Thread thread;
        lock (_sync)
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            thread = _thread;
            _thread = null;
        }

        // Elapsed handlers run on the timer thread, so a Stop called from one of them must not
        // join its own thread.
        if (thread != Thread.CurrentThread)
        {
            thread.Join();
        }

        if (elapsedLastCycle)
        {
            Elapsed?.Invoke(this, new HighResolutionTimerElapsedEventArgs());
        }
    }

    private void Run()
    {
        var stopwatch = Stopwatch.StartNew();
        double next = _intervalMilliseconds;
        while (_isRunning && Volatile.Read(ref _thread) == Thread.CurrentThread)
        {
            double wait = next - stopwatch.Elapsed.TotalMilliseconds;
            if (wait > 0)
            {
                // Each sleep lasts at most 50 ms, so Stop waits about that long for the loop to
                // end; with 120 ms left, the loop sleeps 50, 50 and then 20 ms.
                Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(wait, 50)));
                continue;
            }

            // Counting on from the due time, not from now, keeps ticks on the grid; after a stall,
            // the missed ticks fire back to back.
            next += _intervalMilliseconds;
            Elapsed?.Invoke(this, new HighResolutionTimerElapsedEventArgs());
        }
    }
}
