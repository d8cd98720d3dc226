using BackupManager.Application.Jobs;
using BackupManager.Service;

namespace BackupManager.Application.Updates;

/// <summary>Простой для установки обновления: ни одной блокировки задания, ни одной операции, ни одного клиента.</summary>
public sealed class BackupIdleGate(JobLockManager locks, RunningOperations operations, TimeProvider time)
{
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(30);

    private bool IsIdle(int connectedClients) => locks.HeldCount == 0 && operations.Count == 0 && connectedClients == 0;

    public async Task WaitForIdleAsync(Func<int> connectedClients, CancellationToken ct)
    {
        while (!IsIdle(connectedClients()))
            await Task.Delay(PollInterval, time, ct);
    }
}
