using BackupManager.Core.Models;

namespace BackupManager.Core.Abstractions;

/// <summary>History of finished runs.</summary>
public interface IHistoryStore
{
    /// <summary>Prepares the store before the first run is recorded.</summary>
    Task InitializeAsync(CancellationToken ct);

    void Add(BackupHistory history);

    List<BackupHistory> GetLatest(int count = 20);
}
