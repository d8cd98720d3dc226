/*
 * Keeps backup job definitions as JSON rows in the `Jobs` table of the shared SQLite database, one
 * row per job Id. Passwords are encrypted on write and decrypted on read. Writes work on a clone
 * so the caller's job object keeps its plain passwords. Every public operation takes one
 * semaphore, so reads and writes through this instance never overlap. On construction, a legacy
 * `jobs.json` is imported if the table is still empty.
 */
using System.Text.Json;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Security;
using BackupManager.Core.Utils;
using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Config;

/* ----------------------------------------------------------
   CLASS  : JobStore
   PURPOSE : Encrypted SQLite storage for backup jobs
---------------------------------------------------------- */
public class JobStore : IJobStore
{
    /// <summary>
    /// The shared database, which opens a new connection per operation. Each connection is disposed
    /// as soon as the statement finishes.
    /// </summary>
    private readonly AppDatabase _database;
    private readonly string _legacyFilePath;
    /// <summary>
    /// A count of 1 makes this a mutex that can be awaited, held around each public operation.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JobStore(AppDatabase database)
    {
        _database = database;
        _legacyFilePath = Path.Combine(AppPaths.Root, "jobs.json");
        // The migration runs synchronously inside the constructor, before the lock is ever used.
        // That is fine only because no caller can reach the instance until construction returns.
        MigrateLegacyFileIfNeeded();
    }

    /* ----------------------------------------------------------
 FUNCTION: SaveAllAsync
 WHAT IT DOES:
   - Replaces all stored jobs with the given list, passwords encrypted.
---------------------------------------------------------- */
    public async Task SaveAllAsync(List<BackupJob> jobs)
    {
        // Failures in `ReplaceAll` are logged there and rethrown, so a caller never takes an
        // unsaved list for a saved one.
        await _lock.WaitAsync();
        try { ReplaceAll(jobs); }
        finally { _lock.Release(); }
    }

    public async Task<List<BackupJob>> GetAllAsync()
    {
        await _lock.WaitAsync();
        // Returns fresh objects with decrypted passwords. Editing them does not touch the stored
        // rows until `UpdateAsync` or `SaveAllAsync` is called.
        try { return ReadAll(); }
        finally { _lock.Release(); }
    }

    public async Task AddAsync(BackupJob job)
    {
        await _lock.WaitAsync();
        // `AddAsync` and `UpdateAsync` run the same upsert. Adding a job whose Id already exists
        // overwrites that row, and updating an unknown Id inserts it.
        try { InsertOrReplace(job); }
        finally { _lock.Release(); }
    }

    public async Task UpdateAsync(BackupJob job)
    {
        await _lock.WaitAsync();
        try { InsertOrReplace(job); }
        finally { _lock.Release(); }
    }

    public async Task DeleteAsync(Guid id)
    {
        await _lock.WaitAsync();
        try
        {
            // Deleting an Id that is not stored affects zero rows and raises no error.
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Jobs WHERE Id = @id;";
            command.Parameters.AddWithValue("@id", id.ToString());
            command.ExecuteNonQuery();
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// There is no ORDER BY, so jobs come back in whatever order SQLite returns them. A row whose
    /// JSON is the literal `null` deserializes to null and is skipped. Any other failure is logged
    /// and rethrown to the caller.
    /// </summary>
    private List<BackupJob> ReadAll()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT JsonPayload FROM Jobs;";
            var list = new List<BackupJob>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var json = reader.GetString(0);
                var job = JsonSerializer.Deserialize<BackupJob>(json);
                if (job != null)
                {
                    job.Database.Password = TryUnprotect(job.Database.Password);
                    job.SavePassword = TryUnprotect(job.SavePassword);
                    list.Add(job);
                }
            }
            return list;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Get Jobs Failed", ex);
            throw;
        }
    }

    private void InsertOrReplace(BackupJob job)
    {
        try
        {
            // Encryption is applied to a clone, so the caller's object keeps its plain passwords
            // after the save.
            var clone = Clone(job);
            clone.Database.Password = TryProtect(clone.Database.Password);
            clone.SavePassword = TryProtect(clone.SavePassword);
            var json = JsonSerializer.Serialize(clone, new JsonSerializerOptions { WriteIndented = true });
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // `ON CONFLICT(Id)` needs a unique constraint on `Id`. It turns a second save of the
            // same job into an update of `JsonPayload`.
            command.CommandText = @"INSERT INTO Jobs (Id, JsonPayload) VALUES (@id, @json)
ON CONFLICT(Id) DO UPDATE SET JsonPayload = excluded.JsonPayload;";
            command.Parameters.AddWithValue("@id", job.Id.ToString());
            command.Parameters.AddWithValue("@json", json);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Save Job Failed", ex);
            throw;
        }
    }

    /// <summary>
    /// The delete and the inserts share one transaction. If any step throws, `Commit` is never
    /// reached and disposing the uncommitted transaction rolls back, so the old rows remain. Given
    /// the unique `Id`, a list such as [A, B, A] fails on the second A, and nothing changes. An
    /// empty list clears the table.
    /// </summary>
    private void ReplaceAll(List<BackupJob> jobs)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM Jobs;";
                clear.ExecuteNonQuery();
            }

            // Each job is cloned and encrypted the same way as in `InsertOrReplace`, so the two
            // write paths store identical payloads.
            foreach (var job in jobs)
            {
                var clone = Clone(job);
                clone.Database.Password = TryProtect(clone.Database.Password);
                clone.SavePassword = TryProtect(clone.SavePassword);
                var json = JsonSerializer.Serialize(clone, new JsonSerializerOptions { WriteIndented = true });
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO Jobs (Id, JsonPayload) VALUES (@id, @json);";
                command.Parameters.AddWithValue("@id", job.Id.ToString());
                command.Parameters.AddWithValue("@json", json);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Save Jobs Failed", ex);
            throw;
        }
    }

    /* ----------------------------------------------------------
 FUNCTION: MigrateLegacyFileIfNeeded
 WHAT IT DOES:
   - When the Jobs table is empty, imports the jobs from the old jobs.json file.
---------------------------------------------------------- */
    private void MigrateLegacyFileIfNeeded()
    {
        // The table count is the only guard against importing twice. The legacy file is never
        // deleted or renamed here.
        try
        {
            using var connection = _database.OpenConnection();
            using var countCommand = connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM Jobs;";
            // `COUNT(*)` comes back from SQLite as a 64-bit integer, so `Convert` is used to turn
            // it into an int before comparing.
            if (Convert.ToInt32(countCommand.ExecuteScalar()) > 0) return;
            if (!File.Exists(_legacyFilePath)) return;

            var json = File.ReadAllText(_legacyFilePath);
            var legacy = JsonSerializer.Deserialize<List<BackupJob>>(json);
            // A file holding `null` or `[]` ends the method without writing anything.
            if (legacy == null || legacy.Count == 0) return;

            // All legacy rows go in one transaction. If one insert fails (for example, two jobs
            // with the same Id), the error is logged and no job is imported.
            using var transaction = connection.BeginTransaction();
            foreach (var job in legacy)
            {
                var payload = JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true });
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO Jobs (Id, JsonPayload) VALUES (@id, @json);";
                command.Parameters.AddWithValue("@id", job.Id.ToString());
                command.Parameters.AddWithValue("@json", payload);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            AppLogger.Info($"{legacy.Count} job(s) migrated from jobs.json to SQLite");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Migrating legacy jobs.json failed", ex);
        }
    }

    /* ----------------------------------------------------------
 FUNCTION: Clone
 WHAT IT DOES:
   - Copies a job so its passwords can be encrypted without changing the caller's object.
---------------------------------------------------------- */
    private static BackupJob Clone(BackupJob job) => new()
    {
        Id = job.Id,
        Name = job.Name,
        Enabled = job.Enabled,
        ScheduleType = job.ScheduleType,
        IntervalMinutes = job.IntervalMinutes,
        DailyTime = job.DailyTime,
        WeeklyDay = job.WeeklyDay,
        LastRun = job.LastRun,
        NextRun = job.NextRun,
        Database = new SqlConnectionSettings
        {
            Server = job.Database.Server,
            Database = job.Database.Database,
            Username = job.Database.Username,
            Password = job.Database.Password,
            IntegratedSecurity = job.Database.IntegratedSecurity,
            Timeout = job.Database.Timeout
        },
        JobType = job.JobType,
        SourceFolder = job.SourceFolder,
        BackupType = job.BackupType,
        Retention = job.Retention,
        RemoteRetention = job.RemoteRetention,
        UploadAfterBackup = job.UploadAfterBackup,
        DeleteLocalAfterUpload = job.DeleteLocalAfterUpload,
        UseCustomBackupPath = job.UseCustomBackupPath,
        CustomBackupPath = job.CustomBackupPath,
        UseAlternateSaveCredentials = job.UseAlternateSaveCredentials,
        SaveUsername = job.SaveUsername,
        SavePassword = job.SavePassword,
        RetryOnFailure = job.RetryOnFailure,
        MaxRetryAttempts = job.MaxRetryAttempts,
        ShrinkLogBeforeBackup = job.ShrinkLogBeforeBackup,
        BeforeScript = job.BeforeScript,
        AfterScript = job.AfterScript,
        AllowedUploadDestinations = job.AllowedUploadDestinations,
        IsVmBackup = job.IsVmBackup,
        VmName = job.VmName,
        Hypervisor = job.Hypervisor
    };

    private static string? TryProtect(string? value)
    {
        // Null or empty values are returned unchanged, so missing passwords stay empty rather than
        // being encrypted.
        if (string.IsNullOrEmpty(value)) return value;
        try { return SecretProtector.Protect(value); }
        catch (Exception ex)
        {
            AppLogger.Error("Password encryption failed", ex);
            return value;
        }
    }

    private static string? TryUnprotect(string? value)
    {
        // Null or empty values pass through unchanged. Any exception from `Unprotect` returns the
        // stored text as is, so a value that is not in protected form still loads.
        if (string.IsNullOrEmpty(value)) return value;
        try { return SecretProtector.Unprotect(value); }
        catch { return value; }
    }
}
