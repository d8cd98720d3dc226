/*
 * Keeps a SQLite log keyed by remote command id so that a redelivered command runs only once.
 * TryClaim either inserts a Processing row or reports the stored outcome, and Complete then
 * overwrites the row with Done or Failed. A Processing row older than StaleAfter is taken over by
 * the one claim whose refresh of its timestamp still finds the stale value. Each call opens its own
 * connection, and database errors are swallowed: TryClaim then lets the command run, and Complete
 * records nothing.
 */
using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Engine;

/// <summary>
/// Outcome of claiming a remote command id before processing it.
/// </summary>
/// <param name="ShouldProcess">Caller should execute the command now.</param>
/// <param name="Duplicate">The id was already claimed/completed — caller should skip.</param>
/// <param name="PreviousSuccess">
/// When <see cref="Duplicate"/> is true, whether the prior run succeeded (used to re-ACK
/// reliably after a reconnect without re-executing the command).
/// </param>
/// <param name="PreviousError">Error message of the prior run when it failed (null otherwise).</param>
public readonly record struct RemoteCommandClaim(
    bool ShouldProcess,
    bool Duplicate,
    bool PreviousSuccess = false,
    string? PreviousError = null);

/// <summary>
/// Persists the last result of every remote command id so the agent does not re-execute
/// a restore (or other side effect) when the hub redelivers the same command.
/// A command that crashed without updating Done/Failed leaves a stale Processing lock that
/// <see cref="StaleAfter"/> releases so a later redelivery can run again.
/// </summary>
public sealed class RemoteCommandLogStore
{
    /// <summary>How long a Processing lock may sit before being treated as stale and re-taken over.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// This is the only source of connections; each method opens and disposes its own connection
    /// per call.
    /// </summary>
    private readonly AppDatabase _database;

    public RemoteCommandLogStore(AppDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Atomically claims a command id, reports a previously completed outcome, or — when the id
    /// is stuck in <c>Processing</c> past <see cref="StaleAfter"/> (an agent/PC killed mid-run) —
    /// takes over the stale lock and lets the new attempt run.
    /// </summary>
    public RemoteCommandClaim TryClaim(string commandId)
    {
        // Blank ids cannot be deduplicated, so they are always run without touching the database.
        if (string.IsNullOrWhiteSpace(commandId))
            return new RemoteCommandClaim(true, false);

        // The round-trip "o" format keeps the UTC kind, so the later TryParse with RoundtripKind
        // reads the value back as UTC.
        var nowUtc = DateTime.UtcNow.ToString("o");

        try
        {
            using var connection = _database.OpenConnection();

            using (var insert = connection.CreateCommand())
            {
                // ON CONFLICT DO NOTHING turns the insert into the claim itself. Only the call
                // whose insert actually adds the row sees a count above zero; every other caller
                // falls through to reading the existing row.
                insert.CommandText = """
INSERT INTO RemoteCommandLogs (CommandId, Status, Error, UpdatedUtc)
VALUES ($id, 'Processing', NULL, $now)
ON CONFLICT(CommandId) DO NOTHING;
""";
                insert.Parameters.AddWithValue("$id", commandId);
                insert.Parameters.AddWithValue("$now", nowUtc);

                // One affected row means this call created the Processing lock and now owns the
                // command.
                if (insert.ExecuteNonQuery() > 0)
                    return new RemoteCommandClaim(true, false);
            }

            using var select = connection.CreateCommand();
            select.CommandText = """
SELECT Status, Error, UpdatedUtc FROM RemoteCommandLogs WHERE CommandId = $id;
""";
            select.Parameters.AddWithValue("$id", commandId);

            using var reader = select.ExecuteReader();
            // The row vanished between the insert and the select; the command is run rather than
            // dropped.
            if (!reader.Read())
                return new RemoteCommandClaim(true, false);

            var status = reader.GetString(0);
            var error = reader.IsDBNull(1) ? null : reader.GetString(1);
            var updatedUtcRaw = reader.GetString(2);

            // Any status other than Processing is a finished run. Done reports success, anything
            // else such as Failed reports failure with its stored error, and in both cases the
            // caller is told to skip execution.
            if (!string.Equals(status, "Processing", StringComparison.OrdinalIgnoreCase))
            {
                return new RemoteCommandClaim(
                    false,
                    true,
                    string.Equals(status, "Done", StringComparison.OrdinalIgnoreCase),
                    error);
            }

            // An unparsable timestamp yields neither process nor duplicate, and the existing lock
            // is left untouched.
            if (!DateTime.TryParse(updatedUtcRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var updatedUtc))
                return new RemoteCommandClaim(false, false);

            // A lock younger than StaleAfter counts as still running. A lock updated 10 minutes
            // ago means skip; one updated 20 minutes ago gets taken over.
            if (DateTime.UtcNow - updatedUtc < StaleAfter)
                return new RemoteCommandClaim(false, false);

            // The read ends first, so the update below sees a row another claim changed meanwhile.
            reader.Close();
            using var takeOver = connection.CreateCommand();
            // Only the timestamp is refreshed and Status stays Processing, so the new attempt
            // holds a fresh lock until Complete runs or it goes stale again. The update matches
            // the stale timestamp just read, so of two concurrent takeovers only one changes the
            // row and runs the command.
            takeOver.CommandText = "UPDATE RemoteCommandLogs SET UpdatedUtc = $now WHERE CommandId = $id AND Status = 'Processing' AND UpdatedUtc = $old;";
            takeOver.Parameters.AddWithValue("$id", commandId);
            takeOver.Parameters.AddWithValue("$now", nowUtc);
            takeOver.Parameters.AddWithValue("$old", updatedUtcRaw);

            return new RemoteCommandClaim(takeOver.ExecuteNonQuery() > 0, false);
        }
        catch
        {
            // Any database error lets the command run, so a failing log never blocks execution.
            return new RemoteCommandClaim(true, false);
        }
    }

    /// <summary>Stores the terminal outcome of a claimed command id.</summary>
    public void Complete(string commandId, bool success, string? error)
    {
        // Blank ids were never claimed, so there is nothing to record.
        if (string.IsNullOrWhiteSpace(commandId))
            return;

        try
        {
            using var connection = _database.OpenConnection();
            using var update = connection.CreateCommand();
            // The upsert stores the outcome even when no claim row exists, for example when
            // TryClaim failed before its insert.
            update.CommandText = """
INSERT INTO RemoteCommandLogs (CommandId, Status, Error, UpdatedUtc)
VALUES ($id, $status, $error, $now)
ON CONFLICT(CommandId) DO UPDATE SET
    Status = excluded.Status,
    Error = excluded.Error,
    UpdatedUtc = excluded.UpdatedUtc;
""";
            update.Parameters.AddWithValue("$id", commandId);
            update.Parameters.AddWithValue("$status", success ? "Done" : "Failed");
            // A null error is written as SQL NULL, which TryClaim later reads back as a null
            // PreviousError.
            update.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
            update.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            update.ExecuteNonQuery();
        }
        catch
        {
            // Logging side effects must not break command execution.
        }
    }
}
