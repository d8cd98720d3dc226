/*
 * Async persistence contract for backup jobs: load all of them, add, update or delete one by its
 * Guid id, or replace the whole set.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Interfaces;

public interface IJobStore
{
    Task<List<BackupJob>> GetAllAsync();
    Task AddAsync(BackupJob job);
    Task UpdateAsync(BackupJob job);
    Task DeleteAsync(Guid id);
    /// <summary>
    /// Replace the entire job list.
    /// </summary>
    Task SaveAllAsync(List<BackupJob> jobs);
}
