namespace BackupManager.Application.Jobs;

/// <summary>
/// Блокировки выполняемых заданий: одно задание не идёт дважды, и одновременно идёт не больше
/// <c>SchedulerSettings.MaxConcurrentJobs</c> заданий.
/// </summary>
public sealed class JobLockManager(int maxConcurrentJobs)
{
    private readonly HashSet<Guid> _held = [];

    /// <summary>Сколько заданий сейчас держат блокировку.</summary>
    public int HeldCount { get { lock (_held) return _held.Count; } }

    /// <summary>Блокировка задания, или null с причиной отказа.</summary>
    public IDisposable? TryAcquire(Guid jobId, out string? refusal)
    {
        lock (_held)
        {
            refusal = _held.Contains(jobId) ? "Задание уже выполняется"
                : _held.Count >= Math.Max(1, maxConcurrentJobs) ? $"Уже выполняется заданий: {_held.Count} — это предел одновременных запусков"
                : null;
            if (refusal is not null)
                return null;
            _held.Add(jobId);
            return new Lease(this, jobId);
        }
    }

    private sealed class Lease(JobLockManager owner, Guid jobId) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._held) owner._held.Remove(jobId);
        }
    }
}
