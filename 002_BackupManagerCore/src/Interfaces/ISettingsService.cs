/*
 * Contract for reading and persisting application settings, with synchronous, asynchronous and
 * strict save variants; only the strict one promises to throw.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Interfaces;

public interface ISettingsService
{
    AppSettings Get();
    void Save(AppSettings settings);
    Task SaveAsync(AppSettings settings);
    /// <summary>
    /// Persist the settings and surface any failure instead of swallowing it. Throws on failure.
    /// </summary>
    void SaveStrict(AppSettings settings);
}
