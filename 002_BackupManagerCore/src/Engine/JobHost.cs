/*
 * Starts the scheduler in at most one process by holding a system-wide named semaphore as a gate.
 * Start takes the gate and starts the scheduler. If another process holds the gate, Start instead
 * polls every 15 seconds until it frees up. Stop stops the scheduler, cancels the polling and
 * releases the gate, so another process can take over.
 */
using BackupManager.Core.Logging;

namespace BackupManager.Core.Engine;

public sealed class JobHost : IDisposable
{
    private readonly Scheduler _scheduler;
    private Semaphore? _gate;
    private Timer? _retryTimer;
    private bool _loopsStarted;
    private bool _disposed;
    private readonly object _sync = new();
    private const string GateName = @"Global\ZenvoMex.Scheduler";

    public JobHost(Scheduler scheduler)
    {
        _scheduler = scheduler;
    }

    public bool IsRunning => _loopsStarted;

    public void Start()
    {
        if (_loopsStarted || _disposed || _retryTimer != null) return;

        if (TryAcquireGate())
        {
            StartLoops();
            return;
        }

        AppLogger.Info("JobHost: another process holds the scheduler gate; retrying every 15s");
        _retryTimer = new Timer(
            RetryAcquire,
            null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// This timer callback only tears down the timer once the loops are running or the host is
    /// disposed. Otherwise it starts the scheduler the first time the gate is won. It runs under
    /// the lock Stop takes, and does nothing once Stop has dropped the timer.
    /// </summary>
    private void RetryAcquire(object? state)
    {
        lock (_sync)
        {
            if (_loopsStarted || _disposed || _retryTimer is null)
            {
                _retryTimer?.Dispose();
                _retryTimer = null;
                return;
            }
            if (!TryAcquireGate()) return;
            _retryTimer?.Dispose();
            _retryTimer = null;
            StartLoops();
        }
    }

    private bool TryAcquireGate()
    {
        try
        {
            var sem = new Semaphore(1, 1, GateName, out bool created);
            if (!sem.WaitOne(TimeSpan.Zero))
            {
                sem.Dispose();
                return false;
            }
            _gate = sem;
            return true;
        }
        catch
        {
            // If the semaphore cannot be opened at all, the scheduler runs without a gate and
            // _gate stays null.
            return true;
        }
    }

    private void StartLoops()
    {
        if (_loopsStarted) return;
        _loopsStarted = true;
        AppLogger.Info("JobHost Started");
        _scheduler.Start();
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _scheduler.Stop();
            _retryTimer?.Dispose();
            _retryTimer = null;
            if (_gate != null)
            {
                try { _gate.Release(); } catch { }
                try { _gate.Dispose(); } catch { }
                _gate = null;
            }
            _loopsStarted = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Stop runs first: once _disposed is set it does nothing.
        Stop();
        _disposed = true;
    }
}
