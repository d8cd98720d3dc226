/*
 * Finds backup candidates in the top level of a folder and turns each one into a plain .bak inside
 * a shared cache subfolder, by decrypting, joining split parts or extracting archives. It then
 * reads each file's header over a single master connection. Each scan result keeps the original
 * path for display and the cache path that SQL Server reads, so a restore needs the cache to still
 * exist, and ClearCache removes it. RestoreAsync wraps RestoreCoreAsync with timing and logging.
 * The core checks the plan, license and target, can take a copy-only safety backup, and forces
 * single-user mode. It runs every step WITH NORECOVERY, then recovers and returns the database to
 * multi-user mode. Failures come back as an unsuccessful RestoreResult rather than as exceptions.
 */
using System.Globalization;
using System.IO;
using Ionic.Zip;
using Microsoft.Data.SqlClient;
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Security;

namespace BackupManager.Core.Sql;

/// <summary>
/// Catalogues SQL Server backup files (.bak, plain or zipped) and restores the full / differential / log chain
/// to a possibly renamed database. The kind of each file comes from
/// <c>RESTORE HEADERONLY.BackupType</c> (1 = Full, 5 = Differential, 2 = Log).
///
/// Restore runs on a connection to <c>master</c> (a database cannot restore itself). The files in the chain
/// are executed as <c>WITH NORECOVERY</c>; when the target does not exist yet, <c>MOVE</c> clauses relocate each
/// data/log file to the instance's default data/log directories — this covers restoring onto a different machine
/// or path layout. When the target already exists, a copy-only safety backup of its current state can be taken
/// before any destructive step.
/// </summary>
public class SqlRestoreService
{
    /// <summary>Subfolder (inside the chosen backup folder) where .bak files are extracted from archives.</summary>
    public const string CacheFolderName = "_restore_cache";

    private readonly LicenseService _licenseService;
    /// <summary>
    /// Optional: when it is null, a scan without an explicit backup-encryption password has no
    /// configured key to fall back on.
    /// </summary>
    private readonly SettingsStore? _settingsStore;

    public SqlRestoreService(LicenseService licenseService, SettingsStore? settingsStore = null)
    {
        _licenseService = licenseService;
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Scans a folder for .bak files (top level only, extracting contents of .zip archives into a cache
    /// inside the folder) and reads each one's metadata.
    /// </summary>
    public Task<List<RestoreBackupFile>> ScanFolderAsync(SqlConnectionSettings server, string folder, string? zipPassword, IProgress<string>? progress = null, CancellationToken ct = default)
        => ScanFolderAsync(server, folder, zipPassword, null, progress, ct);

    /// <summary>
    /// Scans a folder, decrypting encrypted items (.aesbak and .bak.zip containing .aesbak — with the backup
    /// encryption password, or the configured one if none is given) and then reading .bak headers (or .zip
    /// contents alongside .bak files). The .zip password and the backup-encryption password are independent.
    /// </summary>
    public async Task<List<RestoreBackupFile>> ScanFolderAsync(SqlConnectionSettings server, string folder, string? zipPassword, string? bakPassword, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var result = new List<RestoreBackupFile>();
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException(Localization.Loc.T("sql.folder_not_found") + folder);

        // no explicit key → fall back to the configured backup-encryption password (so folders backed up
        // with encryption enabled scan without re-typing it); an item encrypted with another key throws
        // "wrong password" and is simply skipped
        var cryptoPassword = bakPassword;
        // An empty string is treated the same as null, so an empty password field still falls back
        // to the configured key.
        if (string.IsNullOrEmpty(cryptoPassword))
        {
            var settings = _settingsStore?.Load();
            cryptoPassword = settings?.Security.Password;
        }

        // This sort is case-insensitive by name and only sets the order in which files are
        // processed and reported; the final result is ordered by finish date.
        var candidates = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
            .Where(f => f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                // split sets: only the first part represents a restorable archive
                || ZipPartHelper.IsFirstPart(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // One master connection is reused for every header read in the loop.
        using var connection = await OpenMasterAsync(server, ct);
        foreach (var file in candidates)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // sqlPath passes through stages: the original file, then its decrypted cache copy,
                // then the extracted .bak, then a decrypted copy of that. Each stage runs only
                // when its test matches the current path.
                var sqlPath = file;
                // Decryption comes first because an encrypted archive cannot be opened. The cache
                // copy keeps the original file name, so the archive checks below still apply to
                // it.
                if (BackupFileCrypto.IsEncrypted(file))
                {
                    progress?.Report(Localization.Loc.T("sql.decrypting") + Path.GetFileName(file));
                    sqlPath = await DecryptSetToCacheAsync(file, RequireBakPassword(cryptoPassword), folder);
                }

                // archives (zip / 7z, plain or compressed), ours or external: peek the inner .bak
                if (sqlPath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ||
                    (ZipPartHelper.IsFirstPart(sqlPath) && ZipPartHelper.SetKey(sqlPath).EndsWith(".7z", StringComparison.OrdinalIgnoreCase)))
                {
                    progress?.Report(Localization.Loc.T("sql.extracting") + Path.GetFileName(file));
                    // 7z archives go to SevenZipService, which writes into the same cache folder.
                    // This includes split sets whose set key ends in .7z.
                    sqlPath = SevenZipService.ExtractFirstBak(sqlPath, Path.Combine(folder, CacheFolderName), zipPassword);
                }
                else if (sqlPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report(Localization.Loc.T("sql.extracting") + Path.GetFileName(file));
                    sqlPath = ExtractZipToCache(sqlPath, folder, zipPassword);
                }
                else if (ZipPartHelper.IsFirstPart(sqlPath))
                {
                    progress?.Report(Localization.Loc.T("sql.extracting") + Path.GetFileName(file));
                    sqlPath = ExtractMultipartZipToCache(sqlPath, folder, zipPassword);
                }

                // This second decryption handles an encrypted item that was stored inside an
                // archive.
                if (BackupFileCrypto.IsEncrypted(sqlPath))
                {
                    progress?.Report(Localization.Loc.T("sql.decrypting") + Path.GetFileName(sqlPath));
                    sqlPath = await DecryptFileToCacheAsync(sqlPath, RequireBakPassword(cryptoPassword), folder);
                }

                // A null result means there was no header row or the backup kind was not full,
                // differential or log. Such files are dropped without a skip message.
                var info = await ReadHeaderAsync(connection, sqlPath, ct);
                if (info == null) continue;
                info.FilePath = file;            // display the encrypted original
                info.SqlPath = sqlPath;          // restore the decrypted temporary one
                // The size is summed over the original file's parts, so a three-part split set
                // reports the size of all three parts.
                info.Size = ZipPartHelper.TotalSize(file); // whole set (if split), not just part 1
                result.Add(info);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole scan, while any other error only
                // skips the current file.
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Restore scan skipped '{Path.GetFileName(file)}': {ex.Message}");
                progress?.Report(Localization.Loc.F("sql.skipped", Path.GetFileName(file), ex.Message));
            }
        }

        // Oldest finish date comes first, which puts full, differential and log files in chain
        // order.
        return result.OrderBy(f => f.FinishDate).ToList();
    }

    /// <summary>Restore needs the real backup-encryption password to decrypt — never substitute a placeholder.</summary>
    private static string RequireBakPassword(string? password)
    {
        // Both null and empty are rejected. Inside the scan this exception is caught per file, so
        // the file is skipped with this message.
        if (string.IsNullOrEmpty(password))
            throw new InvalidOperationException(Localization.Loc.T("sql.bak_password_missing"));
        return password!;
    }

    /// <summary>
    /// Copies a (possibly split) encrypted set to the cache and decrypts its first part ("....aesbak") to a
    /// plain .bak inside the cache. Parts are copied alongside so any stragglers are found at restore time.
    /// </summary>
    private async Task<string> DecryptSetToCacheAsync(string path, string password, string backupFolder)
    {
        // Every part of the set is handled, not just the first, so split sets stay complete inside
        // the cache.
        var parts = ZipPartHelper.GetParts(path);
        var cache = Path.Combine(backupFolder, CacheFolderName);
        Directory.CreateDirectory(cache);
        foreach (var part in parts)
        {
            var partTarget = Path.Combine(cache, Path.GetFileName(part));
            // A part whose cache path equals its source path is left as it is rather than written
            // onto itself.
            if (!string.Equals(part, partTarget, StringComparison.OrdinalIgnoreCase))
            {
                // Each part is decrypted on its own if it is encrypted and copied otherwise.
                // Copying overwrites, so a rescan replaces earlier output.
                if (BackupFileCrypto.IsEncrypted(part))
                    await BackupFileCrypto.DecryptFileAsync(part, partTarget, password);
                else
                    File.Copy(part, partTarget, true);
            }
        }
        // The cache copy of the first part keeps the source file name.
        return Path.Combine(cache, Path.GetFileName(path));
    }

    /// <summary>Decrypts an encrypted item (typically an extracted .aesbak from an archive) to a plain file inside the cache folder.</summary>
    private async Task<string> DecryptFileToCacheAsync(string path, string password, string backupFolder)
    {
        var cache = Path.Combine(backupFolder, CacheFolderName);
        Directory.CreateDirectory(cache);
        // The decrypted file keeps the encrypted item's file name inside the cache. An item already
        // in the cache, such as one extracted from an archive, is decrypted beside itself.
        var target = Path.Combine(cache, Path.GetFileName(path));
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            target = Path.Combine(cache, "_plain_" + Path.GetFileName(path));
        await BackupFileCrypto.DecryptFileAsync(path, target, password);
        return target;
    }

    private static async Task<RestoreBackupFile?> ReadHeaderAsync(SqlConnection connection, string path, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        // The path is spliced into an N'...' literal, with its single quotes doubled by
        // EscapeLiteral. For example, C:\Bk's\a.bak becomes N'C:\Bk''s\a.bak'.
        command.CommandText = "RESTORE HEADERONLY FROM DISK = N'" + EscapeLiteral(path) + "'";
        command.CommandTimeout = 120;
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Only the first header row is read, so a media set holding several backups is described
        // by its first backup.
        if (!await reader.ReadAsync(ct)) return null;

        var type = Convert.ToInt32(reader["BackupType"], CultureInfo.InvariantCulture);
        RestoreFileKind kind = type switch
        {
            1 => RestoreFileKind.Full,
            5 => RestoreFileKind.Differential,
            2 => RestoreFileKind.Log,
            _ => RestoreFileKind.Other
        };
        if (kind == RestoreFileKind.Other) return null; // file backup, tape marks, etc.

        return new RestoreBackupFile
        {
            DatabaseName = Convert.ToString(reader["DatabaseName"], CultureInfo.InvariantCulture) ?? "",
            Kind = kind,
            IsCopyOnly = Convert.ToBoolean(reader["IsCopyOnly"], CultureInfo.InvariantCulture),
            FirstLsn = Convert.ToDecimal(reader["FirstLSN"], CultureInfo.InvariantCulture),
            LastLsn = Convert.ToDecimal(reader["LastLSN"], CultureInfo.InvariantCulture),
            CheckpointLsn = Convert.ToDecimal(reader["CheckpointLSN"], CultureInfo.InvariantCulture),
            DatabaseBackupLsn = reader["DatabaseBackupLSN"] is DBNull ? 0m : Convert.ToDecimal(reader["DatabaseBackupLSN"], CultureInfo.InvariantCulture),
            StartDate = Convert.ToDateTime(reader["BackupStartDate"], CultureInfo.InvariantCulture),
            FinishDate = Convert.ToDateTime(reader["BackupFinishDate"], CultureInfo.InvariantCulture)
        };
    }

    /// <summary>Joins a split zip set, extracts the BAK(s), then removes the temporary joined file.</summary>
    private static string ExtractMultipartZipToCache(string firstPart, string backupFolder, string? password)
    {
        var cache = Path.Combine(backupFolder, CacheFolderName);
        Directory.CreateDirectory(cache);
        // The joined file is named "_joined_" plus the set key's file name and is placed in the
        // cache.
        var joined = Path.Combine(cache, "_joined_" + Path.GetFileName(ZipPartHelper.SetKey(firstPart)));
        try
        {
            ZipPartHelper.Join(firstPart, joined);
            // The joined archive goes through the normal zip path, and the finally block removes
            // it whether or not extraction succeeds. Errors during deletion are ignored.
            return ExtractZipToCache(joined, backupFolder, password);
        }
        finally
        {
            try { if (File.Exists(joined)) File.Delete(joined); } catch { }
        }
    }

    private static string ExtractZipToCache(string zipPath, string backupFolder, string? password)
    {
        var cache = Path.Combine(backupFolder, CacheFolderName);
        Directory.CreateDirectory(cache);
        // Only the first .bak entry in archive order is used. Folder parts of entry names are
        // dropped, so the result lands flat in the cache.
        using var zip = ZipFile.Read(zipPath);
        foreach (var entry in zip)
        {
            if (entry.IsDirectory) continue;
            var name = Path.GetFileName(entry.FileName);
            if (!name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) continue;
            var target = Path.Combine(cache, name);
            // A file is reused when its length equals the entry's uncompressed size. For example,
            // a 500 MB entry with a 500 MB cached file is not extracted again, and size is the
            // only check.
            if (File.Exists(target) && new FileInfo(target).Length == entry.UncompressedSize)
                return target; // already extracted
            if (entry.UsesEncryption)
            {
                // A zip password is demanded only for entries that are encrypted.
                if (string.IsNullOrEmpty(password))
                    throw new InvalidOperationException(Localization.Loc.T("sql.zip_password_missing"));
                entry.Password = password;
            }
            // File.Create truncates any existing file of that name before extraction writes to it.
            using var stream = File.Create(target);
            entry.Extract(stream);
            return target;
        }
        // This is reached only when the archive has no non-directory entry ending in .bak.
        throw new InvalidDataException(Localization.Loc.T("sql.no_bak_in_zip"));
    }

    /// <summary>
    /// Restores the plan to <paramref name="targetDatabase"/> on the given SQL Server instance.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(
        SqlConnectionSettings server,
        RestorePlan plan,
        string targetDatabase,
        bool replaceExisting,
        string? safetyBackupFolder,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The log payload carries the target name, the flag, the step count and whether a safety
        // folder was given, but no paths or passwords.
        var logData = new
        {
            database = targetDatabase,
            replaceExisting,
            steps = plan.Steps.Count,
            safetyBackup = !string.IsNullOrWhiteSpace(safetyBackupFolder)
        };
        AppLog.Info("desktop.restore.started", new object[] { targetDatabase }, logData);

        // RestoreCoreAsync catches every exception into its result, so the completion or failure
        // log below always runs.
        var result = await RestoreCoreAsync(server, plan, targetDatabase, replaceExisting,
            safetyBackupFolder, progress, ct);

        // Seconds are rounded to one decimal, for example 83.46 becomes 83.5.
        var secs = Math.Round(sw.Elapsed.TotalSeconds, 1);
        if (result.Success)
            AppLog.Info("desktop.restore.completed", new object[] { $"{targetDatabase} ({secs}s)" }, logData);
        else
            AppLog.Error("desktop.restore.failed", result.Exception,
                new object[] { $"{targetDatabase}: {result.Message}" }, logData);
        return result;
    }

    private async Task<RestoreResult> RestoreCoreAsync(
        SqlConnectionSettings server,
        RestorePlan plan,
        string targetDatabase,
        bool replaceExisting,
        string? safetyBackupFolder,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var result = new RestoreResult();
        string? safetyFile = null;
        // Brackets the name and doubles any closing bracket inside it, so a]b becomes [a]]b].
        var escapedTarget = QuoteName(targetDatabase);
        // This flag tells the catch block whether it must put the database back into MULTI_USER
        // mode.
        var singleUserSet = false;

        try
        {
            // The plan, license and name checks all happen before any connection is opened or any
            // change is made.
            if (!plan.IsValid || plan.Steps.Count == 0)
                throw new InvalidOperationException(Localization.Loc.T("sql.plan_invalid"));

            var licenseStatus = _licenseService.GetStatus();
            if (!licenseStatus.IsValid || licenseStatus.License == null)
                throw new InvalidOperationException(Localization.Loc.T("engine.license_invalid") + licenseStatus.Message);
            if (!LicenseEnforcement.CanRestore(licenseStatus.License, plan, out var restoreDenial))
                throw new InvalidOperationException(restoreDenial);

            // 128 characters is the SQL Server identifier (sysname) limit.
            if (string.IsNullOrWhiteSpace(targetDatabase) || targetDatabase.Length > 128)
                throw new InvalidOperationException(Localization.Loc.T("sql.target_invalid"));

            using var connection = await OpenMasterAsync(server, ct);

            // The edition check runs before the InfoMessage handler is attached, so it reports
            // nothing to progress.
            var supportsCompression = await SqlServerCapabilities.SupportsBackupCompressionAsync(connection);
            // Server messages, such as the percentages produced by STATS = 10, are forwarded to
            // progress for the lifetime of this connection.
            connection.InfoMessage += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Message)) progress?.Report(e.Message.Trim());
            };

            var exists = await DatabaseExistsAsync(connection, targetDatabase, ct);
            // An existing target without replaceExisting stops the restore before anything is
            // changed.
            if (exists && !replaceExisting)
                throw new InvalidOperationException(Localization.Loc.F("sql.target_exists", targetDatabase));

            // ---- safety backup of the current state ---------------------------------------------
            if (exists && !string.IsNullOrWhiteSpace(safetyBackupFolder))
            {
                Directory.CreateDirectory(safetyBackupFolder!);
                // The stamp uses local time to the second. INIT overwrites any earlier backup sets
                // in a file of the same name.
                var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                safetyFile = Path.Combine(safetyBackupFolder!, $"{Naming.ArchiveNaming.SanitizeJobName(targetDatabase)}_PRE_RESTORE_{stamp}.bak");
                progress?.Report(Localization.Loc.T("sql.safety_taking"));
                // COPY_ONLY keeps this extra backup out of the target's regular backup chain.
                // COMPRESSION is added only when the edition check allows it.
                await ExecuteAsync(connection,
                    $"BACKUP DATABASE {escapedTarget} TO DISK = N'{EscapeLiteral(safetyFile)}' " +
                    (supportsCompression ? "WITH COPY_ONLY, COMPRESSION, INIT;" : "WITH COPY_ONLY, INIT;"), ct);
                progress?.Report(Localization.Loc.T("sql.safety_saved") + safetyFile);
            }

            // ---- drop existing connections to the target ----------------------------------------
            if (exists)
            {
                progress?.Report(Localization.Loc.T("sql.closing_connections"));
                // ROLLBACK IMMEDIATE rolls back and disconnects the other sessions. This
                // connection stays in master, so the RESTORE statements that follow can take the
                // database.
                await ExecuteAsync(connection, $"ALTER DATABASE {escapedTarget} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", ct);
                // The flag is set right after the switch, so any later failure reverts it.
                singleUserSet = true;
            }

            // ---- build the MOVE list from the full backup's file list ---------------------------
            // Only needed when the target won't already exist (RESTORE ... WITH MOVE against an existing
            // DB reuses its current file paths).
            var moveClause = exists ? "" : await BuildMoveClauseAsync(connection, plan.Steps[0].SqlPath, targetDatabase, ct);

            // ---- run the chain ------------------------------------------------------------------
            for (var i = 0; i < plan.Steps.Count; i++)
            {
                // Cancellation is checked between steps, and each statement also receives the
                // token.
                ct.ThrowIfCancellationRequested();
                var step = plan.Steps[i];
                progress?.Report(Localization.Loc.F("sql.step", i + 1, plan.Steps.Count, step.KindText, step.FileName));

                var path = EscapeLiteral(step.SqlPath);
                string sql;
                switch (step.Kind)
                {
                    case RestoreFileKind.Full:
                        // REPLACE is added only when the target exists, and moveClause is
                        // non-empty only when it does not. The two are never both present.
                        sql = $"RESTORE DATABASE {escapedTarget} FROM DISK = N'{path}' " +
                              $"WITH NORECOVERY, STATS = 10{(exists ? ", REPLACE" : "")}{moveClause};";
                        break;
                    case RestoreFileKind.Differential:
                        // A differential carries no MOVE or REPLACE because the full restore
                        // already placed the files.
                        sql = $"RESTORE DATABASE {escapedTarget} FROM DISK = N'{path}' " +
                              "WITH NORECOVERY, STATS = 10;";
                        break;
                    default:
                        // Every step that is not full or differential runs as a log restore. A
                        // STOPAT time, formatted invariantly to the second, is appended to every
                        // log step.
                        var stopAt = plan.StopAt.HasValue
                            ? $", STOPAT = N'{plan.StopAt.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}'"
                            : "";
                        sql = $"RESTORE LOG {escapedTarget} FROM DISK = N'{path}' WITH NORECOVERY{stopAt};";
                        break;
                }
                await ExecuteAsync(connection, sql, ct);
            }

            // ---- bring online -------------------------------------------------------------------
            progress?.Report(Localization.Loc.T("sql.bringing_online"));
            // Every step runs WITH NORECOVERY so later steps can still apply. This separate
            // statement brings the database online no matter which kind of step came last.
            await ExecuteAsync(connection, $"RESTORE DATABASE {escapedTarget} WITH RECOVERY;", ct);

            if (singleUserSet)
            {
                // The flag is cleared so a failure after this point does not repeat the reset.
                await ExecuteAsync(connection, $"ALTER DATABASE {escapedTarget} SET MULTI_USER;", ct);
                singleUserSet = false;
            }

            result.Success = true;
            result.Message = plan.StopAt.HasValue
                ? Localization.Loc.F("sql.restore_done_time", targetDatabase, plan.StopAt.Value)
                : Localization.Loc.F("sql.restore_done_latest", targetDatabase);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Exception = ex;
            result.Message = ex.Message;
            // The exception is kept in the result and not rethrown, and RestoreAsync logs it again
            // as the failure entry.
            AppLogger.Error("Database restore failed", ex);

            // best effort: never leave the target stuck in SINGLE_USER
            if (singleUserSet)
            {
                try
                {
                    // The try block's connection has already been disposed by the time control
                    // reaches this catch, so a new one is opened. It uses CancellationToken.None
                    // so a cancelled restore still gets reset, and any error here is swallowed so
                    // the original failure message is kept.
                    using var connection = await OpenMasterAsync(server, CancellationToken.None);
                    await ExecuteAsync(connection, $"ALTER DATABASE {escapedTarget} SET MULTI_USER;", CancellationToken.None);
                }
                catch { /* ignored */ }
            }
        }

        return result;
    }

    /// <summary>Removes the extraction cache folder (called after a successful restore, or on demand).</summary>
    public static void ClearCache(string backupFolder)
    {
        var cache = Path.Combine(backupFolder, CacheFolderName);
        // A missing cache folder is a no-op. Errors such as locked files propagate to the caller.
        if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
    }

    /// <summary>
    /// Builds a <c>WITH MOVE 'logical' TO 'path'</c>... clause that relocates every file of the full backup
    /// into the target instance's default data/log directories, using the (sanitized) target database name
    /// for the physical file names so multiple restores to the same instance don't collide.
    /// </summary>
    private static async Task<string> BuildMoveClauseAsync(SqlConnection connection, string fullBackupPath, string targetDatabase, CancellationToken ct)
    {
        // Lookup order for the data folder: the instance's default path properties, then master's
        // primary file folder, and otherwise an error.
        string? dataDir = null, logDir = null;
        await using (var dirs = connection.CreateCommand())
        {
            dirs.CommandText = "SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')), CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath'));";
            await using var r = await dirs.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                dataDir = r.IsDBNull(0) ? null : r.GetString(0);
                logDir = r.IsDBNull(1) ? null : r.GetString(1);
            }
        }

        if (string.IsNullOrWhiteSpace(dataDir))
        {
            // fall back to master's directory (master lives in the default data directory)
            await using var dirs = connection.CreateCommand();
            dirs.CommandText = "SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1;";
            var masterFile = Convert.ToString(await dirs.ExecuteScalarAsync(ct));
            dataDir = string.IsNullOrWhiteSpace(masterFile) ? null : Path.GetDirectoryName(masterFile);
        }

        if (string.IsNullOrWhiteSpace(dataDir))
            throw new InvalidOperationException(Localization.Loc.T("sql.default_path_missing"));

        // When no default log path is reported, log files go to the data folder.
        logDir = string.IsNullOrWhiteSpace(logDir) ? dataDir : logDir;

        var files = new List<(string Logical, string Type)>();
        await using (var dirs = connection.CreateCommand())
        {
            dirs.CommandText = "RESTORE FILELISTONLY FROM DISK = N'" + EscapeLiteral(fullBackupPath) + "';";
            await using var r = await dirs.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                files.Add((Convert.ToString(r["LogicalName"], CultureInfo.InvariantCulture) ?? "", Convert.ToString(r["Type"], CultureInfo.InvariantCulture) ?? "D"));
        }

        // sanitize the target database name for use in file names
        var safe = new string(targetDatabase.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

        var parts = new List<string>();
        var dataIndex = 0;
        foreach (var (logical, type) in files)
        {
            string physical;
            if (type == "L")
            {
                physical = Path.Combine(logDir, safe + "_" + logical + ".ldf");
            }
            else
            {
                // The first data file gets .mdf and later ones get .ndf. For target Shop with
                // files Data (D), Log (L) and Idx (D), this yields Shop_Data.mdf, Shop_Log.ldf and
                // Shop_Idx.ndf.
                var ext = dataIndex == 0 ? ".mdf" : ".ndf";
                physical = Path.Combine(dataDir, safe + "_" + logical + ext);
                dataIndex++;
            }
            parts.Add($"MOVE N'{EscapeLiteral(logical)}' TO N'{EscapeLiteral(physical)}'");
        }

        // The leading ", " lets the clause follow STATS directly, and an empty file list adds
        // nothing.
        return parts.Count == 0 ? "" : ", " + string.Join(", ", parts);
    }

    private static async Task<bool> DatabaseExistsAsync(SqlConnection connection, string database, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT DB_ID(@name);";
        // The name is passed as a parameter, and DB_ID returns NULL when no such database exists.
        command.Parameters.AddWithValue("@name", database);
        var value = await command.ExecuteScalarAsync(ct);
        return value != null && value is not DBNull;
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 0; // restores can take a while; rely on caller cancellation
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Opens a connection targeted at <c>master</c> (restore can't run against the database being restored)
    /// while keeping the same server/credentials as the given settings.
    /// </summary>
    private static async Task<SqlConnection> OpenMasterAsync(SqlConnectionSettings server, CancellationToken ct)
    {
        // Database is forced to master, while server, credentials and timeout are copied from the
        // given settings.
        var masterSettings = new SqlConnectionSettings
        {
            Server = server.Server,
            Database = "master",
            Username = server.Username,
            Password = server.Password,
            IntegratedSecurity = server.IntegratedSecurity,
            Timeout = server.Timeout
        };
        // The caller owns the opened connection and must dispose it.
        var connection = new SqlConnection(masterSettings.GetConnectionString());
        try { await connection.OpenAsync(ct); }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";
    /// <summary>
    /// Only single quotes are changed, for use inside N'...' literals.
    /// </summary>
    private static string EscapeLiteral(string value) => value.Replace("'", "''");
}
