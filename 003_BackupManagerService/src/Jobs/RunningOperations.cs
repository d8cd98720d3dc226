using System.Collections.Concurrent;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Models;

namespace BackupManager.Service;

/// <summary>Живые снимки выполняемых операций для IPC и для ожидания простоя перед обновлением.</summary>
public sealed class RunningOperations
{
    private readonly ConcurrentDictionary<Guid, ActiveOperationInfo> _operations = new();

    public int Count => _operations.Count;

    public Guid Start(BackupJob job)
    {
        var id = Guid.NewGuid();
        _operations[id] = new ActiveOperationInfo
        {
            OperationId = id,
            Kind = ActiveOperationKind.Backup,
            JobId = job.Id,
            Title = job.Name,
            PhaseText = "Копирование",
            Steps = [$"{job.Source} -> {job.Destination}"]
        };
        return id;
    }

    /// <summary>Строка вывода robocopy: строки файлов (начинаются с табуляции) двигают счётчик.</summary>
    public void Progress(Guid operationId, string line)
    {
        if (!line.StartsWith('\t'))
            return;
        _operations.AddOrUpdate(operationId, _ => throw new InvalidOperationException(),
            (_, info) => info with { FilesProcessed = info.FilesProcessed + 1, CurrentFile = line[(line.LastIndexOf('\t') + 1)..] });
    }

    public void Finish(Guid operationId) => _operations.TryRemove(operationId, out _);

    public ActiveOperationInfo? Get(Guid operationId) => _operations.GetValueOrDefault(operationId);

    public IReadOnlyList<ActiveOperationInfo> Snapshot() => _operations.Values.ToList();

    public bool IsRunning(Guid jobId) => _operations.Values.Any(o => o.JobId == jobId);
}
