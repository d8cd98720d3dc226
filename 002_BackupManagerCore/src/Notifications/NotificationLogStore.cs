/*
 * Appends notification send records to the NotificationLog table in local SQLite, reads back a
 * recent window of them, and deletes rows older than seven days. All three operations take the
 * same per-instance semaphore, so calls through one store never overlap, and each opens its own
 * connection. Timestamps are stored as round-trip "o" strings and filtered by text comparison,
 * which orders correctly only while every stored value is a UTC string of that same shape.
 * Failures are logged or ignored instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Notifications
{
    public sealed class NotificationLogItem
    {
        public long Id { get; set; }
        /// <summary>
        /// Defaults to the moment the item is constructed, in UTC.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string Category { get; set; } = "general";
        public string Channel { get; set; } = "bale";
        public bool Success { get; set; }
        public bool Attempted { get; set; } = true;
        public string Target { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    /// <summary>
    /// Local notification history (recent sends), stored in SQLite.
    /// </summary>
    public sealed class NotificationLogStore
    {
        private readonly AppDatabase _db;
        /// <summary>
        /// A blocking wait, not async; it serializes only callers that share this instance.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public NotificationLogStore(AppDatabase db) { _db = db; }

        public void Add(NotificationLogItem? item)
        {
            _lock.Wait();
            try
            {
                using var c = _db.OpenConnection();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO NotificationLog (CreatedUtc, Category, Channel, Success, Attempted, Target, Detail)\nVALUES ($u, $c, $ch, $s, $a, $t, $d);";
                cmd.Parameters.AddWithValue("$u", item.CreatedUtc.ToString("o"));
                cmd.Parameters.AddWithValue("$c", item.Category);
                cmd.Parameters.AddWithValue("$ch", item.Channel);
                // Booleans are stored as 0 or 1 and read back as true for any nonzero value.
                cmd.Parameters.AddWithValue("$s", item.Success ? 1 : 0);
                cmd.Parameters.AddWithValue("$a", item.Attempted ? 1 : 0);
                // A null Target or Detail is stored as an empty string.
                cmd.Parameters.AddWithValue("$t", item.Target ?? "");
                cmd.Parameters.AddWithValue("$d", item.Detail ?? "");
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the caller gets no signal.
                AppLogger.Warning("NotificationLog write failed: " + ex.Message);
            }
            finally
            {
                _lock.Release();
            }
        }

        public List<NotificationLogItem>? GetRecent(TimeSpan window)
        {
            _lock.Wait();
            try
            {
                using var c = _db.OpenConnection();
                using var cmd = c.CreateCommand();
                // Newest first by Id and capped at 500 rows, so a busy window returns only its
                // latest 500 entries.
                cmd.CommandText = "SELECT Id, CreatedUtc, Category, Channel, Success, Attempted, Target, Detail FROM NotificationLog WHERE CreatedUtc >= $from ORDER BY Id DESC LIMIT 500";
                // For a one-day window run at noon UTC, rows stamped at or after noon UTC the
                // previous day are returned.
                cmd.Parameters.AddWithValue("$from", DateTime.UtcNow.Subtract(window).ToString("o"));
                using var r = cmd.ExecuteReader();
                var list = new List<NotificationLogItem>();
                while (r.Read())
                {
                    list.Add(new NotificationLogItem
                    {
                        Id = r.GetInt64(0),
                        CreatedUtc = DateTime.Parse(r.GetString(1), null, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        Category = r.GetString(2),
                        Channel = r.GetString(3),
                        Success = r.GetInt64(4) != 0,
                        Attempted = r.GetInt64(5) != 0,
                        Target = r.IsDBNull(6) ? "" : r.GetString(6),
                        Detail = r.IsDBNull(7) ? "" : r.GetString(7)
                    });
                }
                return list;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("NotificationLog read failed: " + ex.Message);
                // On failure an empty list is returned, so callers see no history rather than an
                // error.
                return new List<NotificationLogItem>();
            }
            finally
            {
                _lock.Release();
            }
        }

        public void PurgeOld()
        {
            _lock.Wait();
            try
            {
                using var c = _db.OpenConnection();
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"DELETE FROM NotificationLog WHERE CreatedUtc < $cut";
                // The cutoff is seven days before the current UTC time, and any error during the
                // delete is ignored without logging.
                cmd.Parameters.AddWithValue("$cut", DateTime.UtcNow.AddDays(-7).ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch { }
            finally
            {
                _lock.Release();
            }
        }
    }
}
