/*
 * Keeps backup history records as JSON payloads in a SQLite table, keyed by Id and ordered by
 * StartTime, and lets only one public call per instance run at a time through a semaphore. On
 * construction it imports records from a legacy JSON file once, and only if the table is empty.
 * Add inserts or updates one record, then trims the table to the newest 2000. Save replaces every
 * row in one transaction. Reads return the deserialized payloads newest first, and most failures
 * are logged rather than thrown.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Utils;
using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BackupManager.Core.History
{
    /// <summary>
    /// Verwaltet die Historie der Backup-Vorgänge in der SQLite-Datenbank.
    /// </summary>
    public class HistoryStore : IHistoryStore
    {
        private readonly AppDatabase _database;
        private readonly string _legacyFilePath;
        /// <summary>
        /// Only Add enforces this cap through TrimInternal, so Save and the migration can leave
        /// more rows until the next Add.
        /// </summary>
        private const int MaxEntries = 2000;
        /// <summary>
        /// A semaphore with a count of 1 gives mutual exclusion within this instance only, and it
        /// is not reentrant. The Internal helpers must therefore never call the public methods, or
        /// that call would wait forever.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public HistoryStore(AppDatabase database)
        {
            _database = database;
            _legacyFilePath = Path.Combine(AppPaths.Root, "history.json");
            // Migration runs without the lock because no other caller can reach the instance
            // before the constructor returns.
            MigrateLegacyFileIfNeeded();
        }

        /// <summary>
        /// Opens the database once under the lock, so a missing or locked app.db shows at start.
        /// </summary>
        public Task InitializeAsync(CancellationToken ct)
        {
            _lock.Wait(ct);
            try { using var connection = _database.OpenConnection(); }
            finally { _lock.Release(); }
            return Task.CompletedTask;
        }

        public List<BackupHistory> Load()
        {
            _lock.Wait();
            // LoadInternal returns an empty list on any failure, so callers cannot tell an empty
            // history from a failed read.
            try { return LoadInternal(); }
            finally { _lock.Release(); }
        }

        public void Add(BackupHistory history)
        {
            _lock.Wait();
            try
            {
                // Insert and trim use separate connections, not one transaction. If the insert
                // fails and is logged, the trim still runs.
                InsertInternal(history);
                TrimInternal();
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// No cap is applied here: a 3000-item list stays 3000 rows until the next Add.
        /// </summary>
        public void Save(List<BackupHistory> items)
        {
            _lock.Wait();
            try { ReplaceAllInternal(items); }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// This method has no catch, so database or JSON errors reach the caller after the finally
        /// releases the lock. In SQLite a negative LIMIT means no upper bound, so count = -1
        /// returns every row.
        /// </summary>
        public List<BackupHistory> GetLatest(int count = 20)
        {
            _lock.Wait();
            try
            {
                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"SELECT JsonPayload FROM BackupHistory ORDER BY StartTime DESC LIMIT @count;";
                cmd.Parameters.AddWithValue("@count", count);
                return ReadRows(cmd);
            }
            finally { _lock.Release(); }
        }

        private List<BackupHistory> LoadInternal()
        {
            try
            {
                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                // StartTime is compared as stored text. This matches chronological order only
                // while all values share the same "O" layout and offset.
                cmd.CommandText = @"SELECT JsonPayload FROM BackupHistory ORDER BY StartTime DESC;";
                return ReadRows(cmd);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Loading history failed", ex);
                return new List<BackupHistory>();
            }
        }

        private void InsertInternal(BackupHistory history)
        {
            try
            {
                var json = JsonConvert.SerializeObject(history);

                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                // The ON CONFLICT clause needs a unique constraint on Id. Adding a record whose Id
                // already exists overwrites its StartTime and payload instead of creating a second
                // row.
                cmd.CommandText = @"INSERT INTO BackupHistory (Id, StartTime, JsonPayload)
VALUES (@id, @startTime, @json)
ON CONFLICT(Id) DO UPDATE SET
    StartTime = excluded.StartTime,
    JsonPayload = excluded.JsonPayload;";
                cmd.Parameters.AddWithValue("@id", history.Id.ToString());
                // The round-trip "O" format with the invariant culture produces the same text on
                // every locale, which the ORDER BY clauses depend on.
                cmd.Parameters.AddWithValue("@startTime", history.StartTime.ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@json", json);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Save history failed", ex);
            }
        }

        private void TrimInternal()
        {
            try
            {
                using var connection = _database.OpenConnection();
                using var cmd = connection.CreateCommand();
                // This keeps the 2000 rows with the newest StartTime and deletes the rest. If
                // several rows share the StartTime at the boundary, which of them survive is not
                // fixed.
                cmd.CommandText = @"DELETE FROM BackupHistory
WHERE Id NOT IN (
    SELECT Id FROM BackupHistory
    ORDER BY StartTime DESC
    LIMIT @maxEntries
);";
                cmd.Parameters.AddWithValue("@maxEntries", MaxEntries);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Trimming history failed", ex);
            }
        }

        private void ReplaceAllInternal(List<BackupHistory> items)
        {
            try
            {
                using var connection = _database.OpenConnection();
                // If any insert throws, for example on a duplicate Id in items, the transaction is
                // disposed without Commit and rolls back. The previous rows then stay intact and
                // only the error is logged.
                using var transaction = connection.BeginTransaction();

                using (var deleteCmd = connection.CreateCommand())
                {
                    deleteCmd.Transaction = transaction;
                    deleteCmd.CommandText = @"DELETE FROM BackupHistory;";
                    deleteCmd.ExecuteNonQuery();
                }

                foreach (var item in items)
                {
                    var json = JsonConvert.SerializeObject(item);
                    using var insertCmd = connection.CreateCommand();
                    insertCmd.Transaction = transaction;
                    insertCmd.CommandText = @"INSERT INTO BackupHistory (Id, StartTime, JsonPayload) VALUES (@id, @startTime, @json);";
                    insertCmd.Parameters.AddWithValue("@id", item.Id.ToString());
                    insertCmd.Parameters.AddWithValue("@startTime", item.StartTime.ToString("O", CultureInfo.InvariantCulture));
                    insertCmd.Parameters.AddWithValue("@json", json);
                    insertCmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Save history failed", ex);
            }
        }

        private void MigrateLegacyFileIfNeeded()
        {
            try
            {
                using var connection = _database.OpenConnection();

                using (var countCmd = connection.CreateCommand())
                {
                    countCmd.CommandText = "SELECT COUNT(*) FROM BackupHistory;";
                    // Any existing row skips the import. The JSON file is never deleted, so if the
                    // table is later emptied, such as by Save with an empty list, the next
                    // construction imports it again.
                    if (Convert.ToInt32(countCmd.ExecuteScalar()) > 0)
                        return; // Datenbank bereits befüllt
                }

                if (!File.Exists(_legacyFilePath))
                    return;

                var json = File.ReadAllText(_legacyFilePath);
                var items = JsonConvert.DeserializeObject<List<BackupHistory>>(json);
                if (items == null || items.Count == 0)
                    return;

                // The import is all or nothing: a duplicate Id in the file rolls back every row
                // and is logged.
                using var transaction = connection.BeginTransaction();
                foreach (var item in items)
                {
                    var payload = JsonConvert.SerializeObject(item);
                    using var cmd = connection.CreateCommand();
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"INSERT INTO BackupHistory (Id, StartTime, JsonPayload) VALUES (@id, @startTime, @json);";
                    cmd.Parameters.AddWithValue("@id", item.Id.ToString());
                    cmd.Parameters.AddWithValue("@startTime", item.StartTime.ToString("O", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@json", payload);
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
                AppLogger.Info($"{items.Count} history record(s) migrated from history.json to SQLite");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Migrating legacy history.json failed", ex);
            }
        }

        private static List<BackupHistory> ReadRows(SqliteCommand cmd)
        {
            var result = new List<BackupHistory>();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A payload of JSON null deserializes to null and is skipped. Malformed JSON
                // throws instead, which makes Load return an empty list and makes GetLatest pass
                // the exception on.
                var json = reader.GetString(0);
                var item = JsonConvert.DeserializeObject<BackupHistory>(json);
                if (item != null)
                    result.Add(item);
            }

            return result;
        }
    }
}
