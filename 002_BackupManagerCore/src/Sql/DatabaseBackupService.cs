/*
 * Runs SQL Server BACKUP DATABASE or BACKUP LOG over one SqlClient connection, turning the
 * server's STATS messages into percentages on the optional RunHandle and cancelling the running
 * command when its token fires. When a server on this machine must write to a network path, the
 * backup goes to a local staging folder first, is checked with RESTORE VERIFYONLY, and is then
 * copied to the share. Every outcome, including cancellation and errors, comes back in a
 * BackupResult rather than as an exception. ShrinkLogAsync separately shrinks every log file of
 * the connected database and reports failure as a value.
 */
using System.Data;
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql;

public class DatabaseBackupService
{
    /// <summary>
    /// Parses percentages from SQL Server RESTORE/BACKUP PROGRESS messages, e.g.
    /// "10 percent processed." from the PROGRESS info token.
    /// </summary>
    private static readonly Regex PercentPattern =
        new Regex(@"(\d{1,3})\s+percent", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Performs FULL, DIFFERENTIAL or LOG backup. Shows real percentage progress
    /// via SqlConnection.InfoMessage (STATS progress messages).
    /// </summary>
    public async Task<BackupResult> BackupAsync(
        SqlConnectionSettings settings,
        string backupFile,
        SqlBackupType backupType = SqlBackupType.Full,
        RunHandle? run = null,
        bool verifyAfterBackup = true)
    {
        // StartTime is set before any work, and EndTime is set at the end on every path, because
        // both outer catches absorb exceptions.
        var result = new BackupResult { StartTime = DateTime.Now };
        var requestedPath = backupFile;
        var pathForSql = backupFile;
        var stagingUsed = false;
        try
        {
            // SQL Server writes the .bak from the Windows Service account. A UNC path
            // only exists for the logged-in user, so backing up straight to \\share\file
            // fails with "cannot be opened" even when the folder exists in Explorer.
            if (IsNetworkPath(backupFile) && IsLocalSql(settings))
            {
                var staging = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BackupManager", "Temp");
                Directory.CreateDirectory(staging);

                // Keeps only the file name, so \\srv\share\db.bak is staged as db.bak in the
                // staging folder. The stale copy is removed first.
                pathForSql = Path.Combine(staging, Path.GetFileName(backupFile));
                stagingUsed = true;
                TryDelete(pathForSql);
                AppLogger.Warning("SQL backup target is a network path; writing to local staging first: " + pathForSql);
            }
            else if (IsNetworkPath(backupFile))
            {
                AppLogger.Warning("SQL Server is remote; passing the network path to SQL as-is " +
                                  "(service account must have share access): " + backupFile);
            }

            // A remote server writes a local path on its own disks, so that folder is not created
            // here; a network path is the same folder from both machines.
            var dir = Path.GetDirectoryName(pathForSql);
            if ((IsLocalSql(settings) || IsNetworkPath(pathForSql)) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir!);

            // Escapes for the two SQL contexts. A database a]b becomes [a]]b] inside brackets, and
            // a path O'Brien.bak becomes O''Brien.bak inside the N'...' literal.
            var escapedDatabase = settings.Database.Replace("]", "]]");
            var backupFileSql = pathForSql.Replace("'", "''");

            using var connection = new SqlConnection(settings.GetConnectionString());

            // With STATS = 1 the server sends informational progress messages, for example "45
            // percent processed.", which yields SetPercent(45). Other messages do not match and
            // are ignored.
            void OnInfoMessage(object sender, SqlInfoMessageEventArgs e)
            {
                foreach (SqlError err in e.Errors)
                {
                    var m = PercentPattern.Match(err.Message ?? "");
                    if (m.Success && double.TryParse(
                        m.Groups[1].Value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var pct))
                    {
                        run?.SetPercent(pct);
                    }
                }
            }

            // SQL Server writes the .bak file; watch it and listen for progress messages.
            if (run != null)
            {
                run.WatchFile(pathForSql);
                connection.InfoMessage += OnInfoMessage;
            }

            await connection.OpenAsync();

            // Asked once per call. The loop below may still drop COMPRESSION if the server rejects
            // it.
            var supportsCompression = await SqlServerCapabilities.SupportsBackupCompressionAsync(connection);

            // Build a backup sentence compatible with the selected type, and try
            // COMPRESSION first. If the engine rejects the option (Express / non-Enterprise),
            // retry automatically without COMPRESSION.
            for (var attempt = 1; ; attempt++)
            {
                // Only the first attempt may be retried, and only for the compression error. Any
                // other error, or a failure on the second attempt, leaves the loop through the
                // outer catch.
                var compression = supportsCompression;
                using var command = new SqlCommand(
                    BuildBackupSql(escapedDatabase, backupFileSql, backupType, compression), connection)
                {
                    CommandTimeout = 0
                };

                // A token firing mid-statement calls Cancel on the running command. The resulting
                // exception reaches the cancellation catch below. The registration is disposed at
                // the end of each attempt.
                using var cancelReg = run?.Token.Register(() =>
                {
                    try { command.Cancel(); } catch { }
                });

                // Stops before sending the statement when cancellation was already requested.
                run?.Token.ThrowIfCancellationRequested();
                try
                {
                    await command.ExecuteNonQueryAsync();
                    break; // success
                }
                catch (SqlException ex) when (attempt == 1 && SqlServerCapabilities.IsCompressionNotSupported(ex))
                {
                    supportsCompression = false;
                    // The next attempt builds the statement without COMPRESSION. The capability
                    // cache for this connection string is reset as well.
                    SqlServerCapabilities.ResetCache(connection.ConnectionString);
                    AppLogger.Warning("Backup COMPRESSION not supported; retrying without COMPRESSION: " + ex.Message);
                }
            }

            result.Success = true;
            result.FilePath = pathForSql;
            // File.Exists checks from this process, so FileSize stays unset when a remote server's
            // path is not visible here.
            if (File.Exists(pathForSql))
                result.FileSize = new FileInfo(pathForSql).Length;

            if (verifyAfterBackup)
            {
                try
                {
                    // Runs on the same connection against the file as SQL Server wrote it, which
                    // is the staging path when staging is used.
                    var verifySql = $"RESTORE VERIFYONLY FROM DISK = N'{pathForSql.Replace("'", "''")}' WITH CHECKSUM;";
                    using var verify = new SqlCommand(verifySql, connection);
                    verify.CommandTimeout = 0;
                    await verify.ExecuteNonQueryAsync();
                    result.VerifySucceeded = true;
                    result.Message = "Backup completed and verified (CHECKSUM).";
                }
                catch (SqlException sqlVerifyEx)
                    when (IsVerifyPermissionDenied(sqlVerifyEx))
                {
                    // Main BACKUP DB succeeded; RESTORE VERIFYONLY can still need CREATE ANY DATABASE.
                    result.Success = true;
                    // Both verify flags are false, the same as when verification is disabled. The
                    // result still counts as a success, with a localized permission message.
                    result.VerifySucceeded = false;
                    result.VerifyFailed = false;
                    result.Message = Loc.T("err.sql_create_db_denied");
                    AppLogger.Warning(
                        "RESTORE VERIFYONLY skipped (permission denied): " + sqlVerifyEx.Message);
                }
                catch (Exception verifyEx)
                {
                    // A written but unverifiable backup is reported as a failure. Success is
                    // false, so the copy to the share below is skipped.
                    result.Success = false;
                    result.VerifyFailed = true;
                    result.VerifySucceeded = false;
                    result.Message = "Backup file was written but RESTORE VERIFYONLY failed: " + verifyEx.Message;
                    result.Exception = verifyEx;

                    // Only a staged file is removed. A file written straight to the target stays
                    // where it is.
                    if (stagingUsed)
                        TryDelete(pathForSql);

                    AppLogger.Error("Backup VERIFYONLY failed", verifyEx);
                }
            }
            else
            {
                result.VerifySucceeded = false;
                result.VerifyFailed = false;
                result.Message = "Backup completed (VERIFYONLY disabled).";
            }

            // If we wrote to C:\ProgramData\...\Temp because the SQL Service
            // account cannot see \\NETWORK\share, move the file onto the real share after VERIFYONLY.
            if (stagingUsed && result.Success)
            {
                try
                {
                    // Copy goes to the path the caller asked for. FilePath and FileSize are
                    // updated to describe that copy instead of the staged one.
                    var finalDir = Path.GetDirectoryName(backupFile);
                    if (!string.IsNullOrWhiteSpace(finalDir))
                        Directory.CreateDirectory(finalDir);

                    File.Copy(pathForSql, backupFile, overwrite: true);
                    result.FilePath = backupFile;
                    if (File.Exists(backupFile))
                        result.FileSize = new FileInfo(backupFile).Length;
                    TryDelete(pathForSql);
                    // Reset so that a later cancellation is handled as a non-staged run, and its
                    // cleanup can also remove the copied file at requestedPath.
                    stagingUsed = false;
                }
                catch (Exception copyEx)
                {
                    // Removes any partial copy on the share. Success stays true and FilePath still
                    // points at the staged file named in the message.
                    TryDelete(backupFile);
                    result.Message += $" | Copy to network path failed; file kept at {pathForSql}: {copyEx.Message}";
                    AppLogger.Error("Copy staged SQL backup to network path failed", copyEx);
                }
            }
        }
        catch (Exception ex) when (run?.IsCancelled == true)
        {
            // Any exception counts as cancellation while the run is cancelled, including the error
            // raised when Cancel aborts the command. The written file is removed.
            result.Success = false;
            result.Cancelled = true;
            result.Message = Loc.T("engine.cancelled_by_user");
            TryDelete(pathForSql);
            // pathForSql only differs from requestedPath when staging was chosen. With stagingUsed
            // reset after a successful copy, this also removes the file already copied to the
            // share.
            if (!stagingUsed && !ReferenceEquals(pathForSql, requestedPath))
                TryDelete(requestedPath);
            AppLogger.Info("Database backup cancelled by user: " + ex.Message);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Exception = ex;
            result.Message = ex.Message;
            AppLogger.Error("Database backup failed", ex);
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Builds the BACKUP sentence for the requested type.
    /// </summary>
    private static string BuildBackupSql(string escapedDatabase, string backupFileSql, SqlBackupType backupType, bool compression)
    {
        // FORMAT and INIT overwrite any existing backup set in the file. STATS = 1 produces the
        // per-percent messages that PercentPattern reads. A full backup of Sales with compression
        // becomes: BACKUP DATABASE [Sales] TO DISK = N'...' WITH FORMAT, INIT, COMPRESSION,
        // CHECKSUM, STATS = 1;
        var compressionFragment = compression ? "COMPRESSION, " : "";
        return backupType switch
        {
            // Differential: pointless to back up alone, requires a base FULL.
            SqlBackupType.Differential =>
                $"BACKUP DATABASE [{escapedDatabase}] TO DISK = N'{backupFileSql}' " +
                $"WITH DIFFERENTIAL, FORMAT, INIT, {compressionFragment}CHECKSUM, STATS = 1;",

            // Log: keeps the recovery chain; PITR needs this + future logs.
            SqlBackupType.Log =>
                $"BACKUP LOG [{escapedDatabase}] TO DISK = N'{backupFileSql}' " +
                $"WITH FORMAT, INIT, {compressionFragment}CHECKSUM, STATS = 1;",

            // Full: default and most complete backup type.
            _ =>
                $"BACKUP DATABASE [{escapedDatabase}] TO DISK = N'{backupFileSql}' " +
                $"WITH FORMAT, INIT, {compressionFragment}CHECKSUM, STATS = 1;",
        };
    }

    /// <summary>
    /// Runs the shrink log file step. Finds all DB log files and calls DBCC SHRINKFILE...WITH NO_INFOMSGS.
    /// Any error is non-fatal: the backup continues even if shrink fails (for example when the DB file is busy).
    /// </summary>
    public async Task<(bool Success, string? Error)> ShrinkLogAsync(
        SqlConnectionSettings settings, RunHandle? run = null)
    {
        try
        {
            using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync();

            // Find all log files in the database.
            var logFiles = new List<string>();
            // sys.database_files lists the files of the connection's current database, so the
            // database in the connection string decides which logs are shrunk.
            const string findSql = "SELECT name FROM sys.database_files WHERE type_desc = N'LOG';";
            using (var findCmd = new SqlCommand(findSql, connection))
            {
                findCmd.CommandTimeout = 60;
                using var reader = await findCmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    logFiles.Add(reader.GetString(0));
            }

            // Success with nothing to shrink. The second slot then carries this note rather than
            // an error.
            if (logFiles.Count == 0)
                return (true, "no log file");

            // Run DBCC SHRINKFILE for each log file. NO_INFOMSGS keeps the output clean.
            foreach (var fileName in logFiles)
            {
                run?.Token.ThrowIfCancellationRequested();
                // Target size 1 (megabytes) asks for the smallest log possible. The logical file
                // name is quote-escaped for the N'...' literal.
                var sql = $"DBCC SHRINKFILE (N'{fileName.Replace("'", "''")}', 1) WITH NO_INFOMSGS;";
                using var cmd = new SqlCommand(sql, connection);
                cmd.CommandTimeout = 0;
                await cmd.ExecuteNonQueryAsync();
            }

            // On success the second slot lists the shrunk logical file names joined by commas.
            return (true, string.Join(", ", logFiles));
        }
        catch (Exception ex)
        {
            // Shrink is best-effort; do not fail the entire backup if it cannot run.
            AppLogger.Warning($"Shrink log failed (backup continues): {ex.Message}");
            // Logged as a warning and returned instead of thrown, so the caller decides whether to
            // continue.
            return (false, ex.Message);
        }
    }

    // Covers both \\server\share and mapped drive letters (Z:\backups), because
    // SQL Server also runs as a service and still fails to open a mapped drive
    // that exists only in the interactive user's Explorer session.
    private static bool IsNetworkPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        string full;
        // Relative paths resolve against the current directory. Paths that cannot be resolved
        // count as local.
        try { full = Path.GetFullPath(path); }
        catch { return false; }

        // UNC paths in either slash form count as network paths.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) ||
            full.StartsWith("//", StringComparison.Ordinal))
            return true;

        var root = Path.GetPathRoot(full);
        // Only drive-letter roots such as Z:\ are checked further. Other roots count as local.
        if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return false;

        try
        {
            // A mapped drive reports DriveType.Network. If the drive cannot be queried, the path
            // counts as local.
            return new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the configured SQL instance runs on this machine (so a local
    /// C:\ProgramData path is visible to the service account).
    /// </summary>
    private static bool IsLocalSql(SqlConnectionSettings settings)
    {
        // An empty server name counts as local.
        var server = (settings.Server ?? string.Empty).Trim();
        if (server.Length == 0) return true; // default = (local)

        // Cuts the instance name and then the port. MYPC\SQLEXPRESS,1433 leaves MYPC, and
        // localhost,1433 leaves localhost.
        var host = server;
        // A tcp: or np: prefix says how to connect, not where: tcp:HOST,1433 and np:\\HOST\pipe\...
        // name HOST.
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) || host.StartsWith("np:", StringComparison.OrdinalIgnoreCase))
            host = host[(host.IndexOf(':') + 1)..].TrimStart('\\');
        var backslash = host.IndexOf('\\');
        if (backslash >= 0) host = host.Substring(0, backslash);
        var comma = host.IndexOf(',');
        if (comma >= 0) host = host.Substring(0, comma);
        host = host.Trim();
        // Empty after cutting, as with a server string that starts with a backslash, counts as
        // local.
        if (host.Length == 0) return true;

        if (host.Equals(".", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("::1", StringComparison.OrdinalIgnoreCase))
            return true;

        // LocalDB / shared memory to this machine only.
        if (host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith(@"\\.", StringComparison.OrdinalIgnoreCase))
            return true;

        // Matches a fully qualified name for this machine, such as MYPC.corp.local when
        // MachineName is MYPC.
        if (host.StartsWith(Environment.MachineName + ".", StringComparison.OrdinalIgnoreCase))
            return true;

        // Any other host, including another machine's IP address, is treated as remote, and the
        // network path is passed to SQL Server unchanged.
        return string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVerifyPermissionDenied(SqlException ex)
    {
        // Two specific error numbers, or the message text below, send verification down the
        // permission-denied path instead of the failure path.
        if (ex.Number == 262 || ex.Number == 15151)
            return true;

        var message = ex.Message ?? string.Empty;

        return message.Contains("CREATE DATABASE permission denied", StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        // Cleanup never throws. Files that are missing or locked are left as they are.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
