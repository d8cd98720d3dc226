using BackupManager.Core.Models;

namespace BackupManager.Core.Abstractions;

/// <summary>История законченных запусков заданий.</summary>
public interface IHistoryStore
{
    /// <summary>Готовит хранилище до записи первого запуска.</summary>
    Task InitializeAsync(CancellationToken ct);

    void Add(BackupHistory history);

    List<BackupHistory> GetLatest(int count = 20);
}
