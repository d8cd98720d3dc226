/*
 * Passes job listing, adding, updating and deleting straight to the injected IJobStore, with no
 * checks or caching of its own. RemoveAsync maps to the store's DeleteAsync.
 */
using System.Collections.Generic;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Models;

namespace BackupManager.Core.Engine;

public class JobManager
{
    private readonly IJobStore _store;

    public JobManager(IJobStore store)
    {
        _store = store;
    }

    public async Task<IReadOnlyList<BackupJob>> GetAllAsync()
    {
        return await _store.GetAllAsync();
    }

    public async Task AddAsync(BackupJob job)
    {
        await _store.AddAsync(job);
    }

    public async Task RemoveAsync(Guid id)
    {
        await _store.DeleteAsync(id);
    }

    public async Task UpdateAsync(BackupJob job)
    {
        await _store.UpdateAsync(job);
    }
}
