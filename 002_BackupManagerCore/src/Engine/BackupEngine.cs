/*
 * Runs one backup job from start to finish. RunAsync registers or adopts a run handle, raises the
 * shared active-run count, and finishes any pending uploads left for the job. It then runs either
 * the SQL pipeline (shrink log, before script, backup, compress, encrypt, upload, after script,
 * retention) or the folder pipeline (zip, encrypt, upload, retention). Every stage writes its
 * outcome into one BackupResult; a stage that fails sets ErrorStage and returns early, and
 * FinishAsync records history, app state, notifications and the panel check-in. The run handle and
 * UploadSession carry progress and cancellation through all stages.
 */
using System.IO;
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.Core.Retention;
using BackupManager.Core.Security;
using BackupManager.Core.Sql;
using BackupManager.Core.State;
using BackupManager.Core.Storage;
using BackupManager.Core.Localization;
using BackupManager.Core.Transfer;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Engine;

/// <summary>
/// Holds no per-run state of its own: every stage reads and writes the BackupResult passed to it,
/// so the same engine instance can serve several runs while the injected stores are shared between
/// them.
/// </summary>
public class BackupEngine
{
    private readonly DatabaseBackupService _backupService;
    private readonly ZipService _zipService;
    private readonly HistoryStore _historyStore;
    private readonly ScriptRunner _scriptRunner;
    private readonly NotificationManager _notificationManager;
    private readonly RetentionService _retentionService;
    /// <summary>
    /// Holds the persisted counters: RunAsync raises ActiveRuns and FinishAsync lowers it, so both
    /// must be reached once per run to keep the count balanced.
    /// </summary>
    private readonly AppStateStore _appStateStore;
    private static readonly SemaphoreSlim AppStateGate = new(1, 1);
    private readonly SettingsStore _settingsStore;
    private readonly LicenseService _licenseService;
    private readonly PanelApiClient _panelApiClient;
    /// <summary>
    /// Source of the RunHandle that carries phase and progress for the Desktop and provides the
    /// UploadSession whose cancellation the stages watch.
    /// </summary>
    private readonly RunTracker _runTracker;

    public BackupEngine(
        DatabaseBackupService backupService,
        ZipService zipService,
        HistoryStore historyStore,
        ScriptRunner scriptRunner,
        NotificationManager notificationManager,
        RetentionService retentionService,
        AppStateStore appStateStore,
        SettingsStore settingsStore,
        LicenseService licenseService,
        PanelApiClient panelApiClient,
        RunTracker runTracker)
    {
        _backupService = backupService;
        _zipService = zipService;
        _historyStore = historyStore;
        _scriptRunner = scriptRunner;
        _notificationManager = notificationManager;
        _retentionService = retentionService;
        _appStateStore = appStateStore;
        _settingsStore = settingsStore;
        _licenseService = licenseService;
        _panelApiClient = panelApiClient;
        _runTracker = runTracker;
    }

    /// <param name="existingRun">
    /// When non-null, the backup is attached to that already-registered run instead of
    /// beginning one; the caller stays responsible for disposing it.
    /// </param>
    public async Task<BackupResult> RunAsync(
        BackupJob job,
        UploadSession? session = null,
        RunHandle? existingRun = null)
    {
        // Settings are loaded once here and the same snapshot is passed to every stage, so a
        // settings change during the run only affects later runs. The panel check-in in
        // FinishAsync is the only place that reloads them.
        var appSettings = _settingsStore.Load();

        // StartTime is stamped before any work, so the duration in LogFinished and in history also
        // covers the wait for pending uploads to resume.
        var result = new BackupResult
        {
            StartTime = DateTime.Now,
            IsVmBackup = job.IsVmBackup,
            Hypervisor = job.Hypervisor
        };

        // Register a live run record so the Desktop's "Running jobs" panel can observe and cancel
        // this backup. SQL backups and folder backups both go through here and get tracked.
        RunHandle run;
        // An attached run already has its own plan, so only a run created here gets a plan from
        // BuildPlan. In both branches the session parameter is replaced by the run's session, so a
        // session the caller passes alongside an existing run is ignored.
        if (existingRun != null)
        {
            run = existingRun;
            session = run.Session;
        }
        else
        {
            // isScheduled is always false on this path; a scheduled caller has to begin the run
            // itself and pass it in as existingRun.
            run = _runTracker.Begin(job, session, isScheduled: false);
            session = run.Session;
            run.SetPlan(BuildPlan(job, appSettings));
        }

        try
        {
            // One run at a time loads, changes and saves the counters, so concurrent runs keep
            // each other's updates.
            await AppStateGate.WaitAsync();
            try
            {
                var appState = await _appStateStore.LoadAsync();
                // Math.Max clamps a counter that has drifted below zero: with a stored value of -1 the
                // new value is max(0, 0) = 0, not -1 + 1 with the next decrement going negative again.
                appState.ActiveRuns = Math.Max(0, appState.ActiveRuns + 1);
                await _appStateStore.SaveAsync(appState);
            }
            finally { AppStateGate.Release(); }

            AppLogger.Info($"Backup started: {job.Name} ({job.JobType})");
            AppLog.Info(LogEvents.Backup("started"), $"{job.Name} ({job.JobType})", new
            {
                JobId = job.Id,
                JobName = job.Name,
                JobType = job.JobType.ToString()
            });

            try
            {
                // Finish any upload a previous (crashed/closed) run left behind before producing anything new.
                var resume = await ResumePendingUploadsAsync(job, appSettings, session!, run);
                // A failed resume blocks the new backup only while the manifest is younger than
                // PendingGiveUpAfter. For example, a manifest created 30 hours ago that fails
                // again sets GaveUp, and the job goes on to produce a fresh backup. A 2-hour-old
                // one ends the run here as an FTP_UPLOAD failure and creates no new file.
                if (resume.Attempted && !resume.AllSucceeded && !resume.GaveUp)
                {
                    result.Success = false;
                    result.ErrorStage = "FTP_UPLOAD";
                    // Uses the same name choice as the pipelines: the VM name for a VM job that
                    // has one, otherwise the source folder for a folder job or the database name
                    // for a SQL job.
                    result.DatabaseName = job.IsVmBackup && !string.IsNullOrWhiteSpace(job.VmName) ? job.VmName : (job.JobType == JobType.Folder ? job.SourceFolder : job.Database.Database);
                    result.FilePath = resume.FilePath;
                    result.FileSize = resume.Size;
                    result.CompressionSuccess = true;
                    result.UploadAttempted = true;
                    result.UploadSuccess = false;
                    result.UploadMessage = resume.Message;
                    result.Message = resume.Message;
                }
                else if (job.JobType == JobType.Folder)
                {
                    await RunFolderBackupAsync(job, result, appSettings, session!, run);
                }
                else
                {
                    await RunDatabaseBackupAsync(job, result, appSettings, session!, run);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel thrown from any stage lands here, including the resume loop's explicit
                // OperationCanceledException, and overrides any ErrorStage set earlier with
                // CANCELLED.
                MarkCancelled(result);
            }
            catch (Exception ex)
            {
                result.Success = false;

                // A stage that failed through an uncaught exception keeps its own ErrorStage if it
                // set one first. Otherwise the failure is reported as UNKNOWN, for example when
                // EnsureBackupFolder throws while the SQL backup file name is being built.
                if (string.IsNullOrEmpty(result.ErrorStage))
                {
                    result.ErrorStage = "UNKNOWN";
                }

                result.Message = ex.Message;
                result.Exception = ex;

                AppLogger.Error("Backup Engine failed", ex);
            }

            // FinishAsync runs on both success and failure because every exception is caught
            // above; the ActiveRuns decrement and the history entry depend on this.
            return await FinishAsync(job, result, run);
        }
        finally
        {
            // Only dispose what this call opened. An attached run is disposed by its owner.
            if (existingRun == null)
            {
                // Disposal happens after FinishAsync has completed the run, so Complete is always
                // called on a handle that is still live.
                run.Dispose();
            }
        }
    }

    /// <summary>
    /// Whether a log-truncation step (shrink-log) should precede this backup. Only database
    /// jobs with the toggle on qualify, and a LOG backup type already truncates as a side
    /// effect of the backup itself.
    /// </summary>
    private static bool ShouldShrinkLog(BackupJob job) =>
        job.JobType == JobType.Database
        && job.ShrinkLogBeforeBackup
        && job.BackupType != SqlBackupType.Log;

    /// <summary>
    /// Ordered list of the phases this backup needs, used only to draw the Desktop progress bar.
    /// Kept deliberately separate from the actual run body: omitting a phase here must never change
    /// behaviour, only what the bar shows.
    /// </summary>
    private static List<RunPhase> BuildPlan(BackupJob job, AppSettings appSettings)
    {
        // The order of additions here is the order the progress bar shows. Nothing in the run body
        // reads this list.
        var phases = new List<RunPhase>();

        if (job.JobType == JobType.Folder)
        {
            phases.Add(RunPhase.Scanning);
            phases.Add(RunPhase.Compressing);
        }
        else
        {
            // Shrinking the log has no phase of its own; RunDatabaseBackupAsync reports it under
            // BeforeScript, so either condition is enough to show that segment.
            if (job.BeforeScript != null || ShouldShrinkLog(job))
            {
                phases.Add(RunPhase.BeforeScript);
            }

            phases.Add(RunPhase.SqlBackup);

            if (appSettings.Compression.Enabled)
            {
                phases.Add(RunPhase.Compressing);
            }
        }

        // A null AllowedUploadDestinations gives null != 0, which is true, so null means every
        // destination is allowed, while an empty list hides the upload phase. The same
        // null-versus-empty rule is used by UploadResultAsync and BuildUploaders.
        if (job.UploadAfterBackup
            && job.AllowedUploadDestinations?.Count != 0
            && LicenseEnforcement.GetEnabledDestinations(appSettings).Count > 0)
        {
            phases.Add(RunPhase.Uploading);
        }

        // Folder jobs never run scripts, so AfterScript is planned only for database jobs,
        // matching RunFolderBackupAsync.
        if (job.JobType == JobType.Database && job.AfterScript != null)
        {
            phases.Add(RunPhase.AfterScript);
        }

        return phases;
    }

    /// <summary>
    /// Alarm-feed record for a finished/failed/cancelled backup. Carries counts/sizes/ids/classes;
    /// the exception rides along only on failures.
    /// </summary>
    private static void LogFinished(BackupJob job, BackupResult result)
    {
        // EndTime has already been set by FinishAsync at this point. For example, 83.27 s rounds
        // to 83.3, and a FileSize of 1,572,864 bytes becomes 1.5 MB.
        double durationSeconds = Math.Round((result.EndTime - result.StartTime).TotalSeconds, 1);
        double sizeMb = Math.Round(result.FileSize / 1024d / 1024d, 2);
        var props = new
        {
            JobId = job.Id,
            JobName = job.Name,
            JobType = job.JobType.ToString(),
            SizeMb = sizeMb,
            DurationSeconds = durationSeconds,
            Uploaded = result.UploadAttempted,
            UploadSuccess = result.UploadSuccess,
            UploadMessage = result.UploadMessage,
            ErrorStage = result.ErrorStage,
            LocalDeletedAfterUpload = result.LocalDeletedAfterUpload
        };

        // A cancel is logged as a warning under the "failed" event, not as an error, and is
        // checked before Success so that a provisional Success set by NotifyBackupFileReadyAsync
        // cannot make a cancelled run appear as completed.
        if (result.Cancelled || result.ErrorStage == "CANCELLED")
        {
            AppLog.Warn(LogEvents.Backup("failed"), $"{job.Name} (cancelled)", props);
            return;
        }

        if (result.Success)
        {
            AppLog.Info(LogEvents.Backup("completed"), job.Name, props);
            return;
        }

        AppLog.Error(LogEvents.Backup("failed"), result.Exception, $"{job.Name}: {result.Message}", props);
    }

    /// <summary>
    /// Used by every cancel path. It clears Exception so that a cancelled run does not report the
    /// exception of a stage that failed before it, and it sets both Cancelled and ErrorStage, which
    /// different readers check.
    /// </summary>
    private static void MarkCancelled(BackupResult result)
    {
        result.Success = false;
        result.Cancelled = true;
        result.ErrorStage = "CANCELLED";
        result.Message = Loc.T("engine.cancelled_by_user");
        result.Exception = null;
        AppLogger.Info("Backup cancelled by user");
    }

    /// <summary>
    /// The SQL pipeline stages run in a fixed order, and each failure returns with its own
    /// ErrorStage. An upload failure is the exception: it does not stop the after script or local
    /// retention, and it lowers Success only through UploadSuccess in RunRetentionAndFinalize.
    /// </summary>
    private async Task RunDatabaseBackupAsync(BackupJob job, BackupResult result, AppSettings appSettings, UploadSession session, RunHandle run)
    {
        // Standalone "shrink log" step, before the backup itself starts. Sits alongside (not
        // instead of) the per-job before script — both may run, shrink first. See ShouldShrinkLog.
        if (ShouldShrinkLog(job))
        {
            run.SetPhase(RunPhase.BeforeScript, false, Loc.T("engine.shrinking_log"), 0);
            // The shrink result is only logged and never written to BackupResult, so a failed
            // shrink does not change Success or ErrorStage.
            var (shrinkOk, shrinkMessage) = await _backupService.ShrinkLogAsync(job.Database, run);

            if (shrinkOk)
            {
                AppLog.Info(LogEvents.Backup("shrink_log"), $"{job.Name}: {shrinkMessage}");
            }
            else
            {
                // Non-fatal by design: a failed shrink (e.g. permissions inside the instance)
                // shouldn't block the actual backup from running.
                AppLog.Warn(LogEvents.Backup("shrink_log_failed"), $"{job.Name}: {shrinkMessage}");
            }

            run.CheckPoint();
        }

        if (job.BeforeScript != null)
        {
            run.SetPhase(RunPhase.BeforeScript);
            Console.WriteLine("Before Script Start");
            // ExecuteAsync is not wrapped in try here, unlike the after script, so an exception it
            // throws is reported by RunAsync with ErrorStage UNKNOWN, not BEFORE_SCRIPT.
            var beforeResult = await _scriptRunner.ExecuteAsync(job.Database, job.BeforeScript);
            result.BeforeScriptSuccess = beforeResult.Success;
            Console.WriteLine("Before Script Finished");

            // A failed before script stops the job before any backup file exists, so FilePath
            // stays empty and there is nothing to upload or clean up.
            if (!result.BeforeScriptSuccess)
            {
                result.Success = false;
                result.ErrorStage = "BEFORE_SCRIPT";
                result.Message = "Before script failed: " + beforeResult.Message;
                result.Exception = beforeResult.Exception;
                return;
            }
        }
        else
        {
            result.BeforeScriptSuccess = true;
        }

        // A full backup gets an empty suffix, so only differential and log backups are marked in
        // the generated file name.
        string suffix = job.BackupType switch
        {
            SqlBackupType.Differential => "DIFF",
            SqlBackupType.Log => "LOG",
            _ => ""
        };

        // EnsureBackupFolder runs before the SQL backup, so a save path that cannot be reached
        // fails the job before the database is touched.
        string fileName = BackupFileNameGenerator.Generate(job.Database.Database, EnsureBackupFolder(job, appSettings), suffix);

        result.DatabaseName = job.Database.Database;
        run.CheckPoint();

        run.SetPhase(RunPhase.SqlBackup, false, Path.GetFileName(fileName), 0);
        var backupResult = await _backupService.BackupAsync(
            job.Database,
            fileName,
            job.BackupType,
            run,
            appSettings.SqlVerifyAfterBackup);

        // A cancel reported by the backup service returns without setting BackupSuccess, which
        // leaves it false for history.
        if (backupResult.Cancelled)
        {
            MarkCancelled(result);
            return;
        }

        // FilePath and FileSize are copied even when the backup failed, so history shows whatever
        // the service reported for a partial file.
        result.BackupSuccess = backupResult.Success;
        result.FilePath = backupResult.FilePath;
        result.FileSize = backupResult.FileSize;

        if (!backupResult.Success)
        {
            result.ErrorStage = "SQL_BACKUP";
            result.Message = backupResult.Message;
            result.Exception = backupResult.Exception;
            return;
        }

        run.CheckPoint();

        // On success, compression replaces FilePath with the archive path and FileSize with the
        // total size of all its parts. Encryption and upload then work on the archive, not on the
        // raw .bak file.
        var compressionOk = await CompressResultAsync(job, result, appSettings, run);
        if (!compressionOk)
        {
            return;
        }

        // Encryption failure sets ErrorStage ENCRYPT and returns, so no notification or upload
        // happens for a file that is only partly encrypted.
        var encryptionOk = await EncryptResultAsync(result, appSettings, run);
        if (!encryptionOk)
        {
            return;
        }

        // The backup notification goes out as soon as the file is ready, before the upload, which
        // can take a long time; FinishAsync does not send it again.
        await NotifyBackupFileReadyAsync(result);
        await UploadResultAsync(job, result, appSettings, session, run);

        // Cancelled during the upload wait — do not run the after-script or retention, and let the
        // whole job end as cancelled (FinishAsync reports the state from result.ErrorStage).
        if (result.ErrorStage == "CANCELLED")
        {
            return;
        }

        // The after script runs even if the upload failed, because a failed upload only sets
        // UploadSuccess and ErrorStage. Its own failure then overwrites the upload's ErrorStage
        // and Message.
        if (job.AfterScript != null)
        {
            run.SetPhase(RunPhase.AfterScript);
            try
            {
                var afterResult = await _scriptRunner.ExecuteAsync(job.Database, job.AfterScript);
                result.AfterScriptSuccess = afterResult.Success;

                // A script that returns failure and a script that throws give the same ErrorStage.
                // Only the message and exception differ.
                if (!result.AfterScriptSuccess)
                {
                    result.ErrorStage = "AFTER_SCRIPT";
                    result.Message = "After script failed: " + afterResult.Message;
                    result.Exception = afterResult.Exception;
                }
            }
            catch (Exception ex)
            {
                result.AfterScriptSuccess = false;
                result.ErrorStage = "AFTER_SCRIPT";
                result.Message = ex.Message;
                result.Exception = ex;
            }
        }
        else
        {
            result.AfterScriptSuccess = true;
        }

        // Local retention also runs after a failed upload or after script; RunRetentionAndFinalize
        // then decides Success from the stage flags.
        run.SetPhase(RunPhase.Retention);
        RunRetentionAndFinalize(job, result);
    }

    /// <summary>
    /// For a folder job, compression is the backup itself. The script and BackupSuccess flags start
    /// as true so the four-flag check in RunRetentionAndFinalize depends only on compression and
    /// upload.
    /// </summary>
    private async Task RunFolderBackupAsync(BackupJob job, BackupResult result, AppSettings appSettings, UploadSession session, RunHandle run)
    {
        result.BeforeScriptSuccess = true;
        result.AfterScriptSuccess = true;
        result.BackupSuccess = true;

        // For a VM job this is the VM name (the "folder" being backed up is the VM itself).
        result.DatabaseName = job.IsVmBackup && !string.IsNullOrWhiteSpace(job.VmName) ? job.VmName : job.SourceFolder;

        // A missing or blank source fails the job before EnsureBackupFolder runs, so no backup
        // folder is created for a job that cannot produce anything.
        if (string.IsNullOrWhiteSpace(job.SourceFolder) || !Directory.Exists(job.SourceFolder))
        {
            result.Success = false;
            result.ErrorStage = "FOLDER_BACKUP";
            result.Message = Loc.F("engine.source_not_found", job.SourceFolder ?? "");
            return;
        }

        try
        {
            // Task.Run moves the synchronous zip work off the caller's thread. Because
            // EnsureBackupFolder is called inside the lambda, a save-path IOException thrown there
            // is reported as FOLDER_BACKUP, not UNKNOWN.
            var zipPath = await Task.Run(() => _zipService.CompressFolder(
                job.SourceFolder!,
                EnsureBackupFolder(job, appSettings),
                job.Name,
                appSettings.Compression.Level,
                appSettings.Compression.PasswordProtected ? appSettings.Compression.Password : null,
                run,
                ZipSplitOptions.From(appSettings.Compression),
                appSettings.Compression.Format));

            result.FilePath = zipPath;
            // With split archives, zipPath is the first part. TotalSize adds up every part, so
            // FileSize covers the whole set, not just the first volume.
            result.FileSize = ZipPartHelper.TotalSize(zipPath);
            result.CompressionSuccess = true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the general catch below does not record a cancel as a FOLDER_BACKUP
            // failure; RunAsync turns it into CANCELLED.
            throw;
        }
        catch (Exception ex)
        {
            result.CompressionSuccess = false;
            result.ErrorStage = "FOLDER_BACKUP";
            result.Message = ex.Message;
            result.Exception = ex;
            return;
        }

        // The folder path has no separate compression step, so encryption comes straight after
        // zipping and works on the same part set.
        var encryptionOk = await EncryptResultAsync(result, appSettings, run);
        if (!encryptionOk)
        {
            return;
        }

        await NotifyBackupFileReadyAsync(result);
        await UploadResultAsync(job, result, appSettings, session, run);

        // Cancelled during the upload wait — skip retention and end the job as cancelled.
        if (result.ErrorStage == "CANCELLED")
        {
            return;
        }

        run.SetPhase(RunPhase.Retention);
        RunRetentionAndFinalize(job, result);
    }

    /// <summary>
    /// Returns the folder where the job writes its file and makes sure it exists. The error
    /// messages it throws become the stage message for the job.
    /// </summary>
    private static string EnsureBackupFolder(BackupJob job, AppSettings appSettings)
    {
        var folder = job.EffectiveBackupPath(appSettings.BackupPath);
        // A blank path is returned without any check; the call that then uses it decides what
        // happens.
        if (string.IsNullOrWhiteSpace(folder)) return folder;

        var isUnc = PathAccess.IsUnc(folder);

        // A Local Save job's UNC folder may need its own share credentials, or a fresh
        // authenticated connection after the cached one lapsed (ERROR_BAD_USERNAME /
        // "logon failure" otherwise).
        if (isUnc)
        {
            // Credentials are resolved again on every call rather than cached, so connecting
            // before CreateDirectory also renews a share session that has lapsed since the last
            // run.
            var cred = SaveCredentialResolver.Resolve(job, appSettings);
            if (!string.IsNullOrWhiteSpace(cred.Username))
            {
                AppLogger.Info($"EnsureBackupFolder: using {cred.Source} credentials for '{folder}'");
                PathAccess.TryConnectNetworkPath(folder, cred.Username, cred.Password);
            }
        }

        // CreateDirectory does nothing when the folder already exists, so this also serves as the
        // reachability check for an existing save path.
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A UNC path gets one reconnect and one retry. A local path fails right away, because
            // reconnecting cannot help it.
            if (isUnc)
            {
                AppLogger.Warning($"EnsureBackupFolder: CreateDirectory failed for UNC '{folder}': {ex.Message}; retrying after reconnect");

                var cred = SaveCredentialResolver.Resolve(job, appSettings);
                if (!string.IsNullOrWhiteSpace(cred.Username))
                {
                    AppLogger.Info($"EnsureBackupFolder: retry with {cred.Source} credentials for '{folder}'");
                    PathAccess.TryConnectNetworkPath(folder, cred.Username, cred.Password);
                }

                try
                {
                    Directory.CreateDirectory(folder);
                    return folder;
                }
                catch (Exception retryEx) when (retryEx is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    // The localized message from the retry is the one thrown, so it reports the
                    // second error, while the first one only goes to the warning log.
                    throw new IOException(BuildSavePathUnavailableMessage(folder, retryEx), retryEx);
                }
            }

            // Wrapping the error in an IOException gives every caller the same exception type
            // carrying the localized message, with the original kept as InnerException.
            throw new IOException(BuildSavePathUnavailableMessage(folder, ex), ex);
        }
    }

    /// <summary>
    /// The hint is added only for network paths, where the cause is usually share access rather
    /// than a local disk.
    /// </summary>
    private static string BuildSavePathUnavailableMessage(string folder, Exception ex)
    {
        var msg = Loc.F("engine.save_path_unavailable", folder, ex.Message);
        if (PathAccess.IsUnc(folder))
            msg += " " + Loc.T("engine.save_path_unc_hint");
        return msg;
    }

    /// <summary>
    /// Returns false only on a real failure. A cancel propagates as an exception, and when
    /// compression is turned off the raw backup file counts as compressed.
    /// </summary>
    private async Task<bool> CompressResultAsync(BackupJob job, BackupResult result, AppSettings appSettings, RunHandle run)
    {
        if (!appSettings.Compression.Enabled)
        {
            result.CompressionSuccess = true;
            return true;
        }

        try
        {
            var sourceFile = result.FilePath;
            // FilePath is copied into a local before Task.Run, so the lambda compresses the SQL
            // backup file even though result.FilePath is replaced with the archive path right
            // after.
            var zipPath = await Task.Run(() => _zipService.Compress(
                sourceFile,
                EnsureBackupFolder(job, appSettings),
                appSettings.Compression.Level,
                appSettings.Compression.PasswordProtected ? appSettings.Compression.Password : null,
                run,
                ZipSplitOptions.From(appSettings.Compression),
                appSettings.Compression.Format));
            result.FilePath = zipPath;
            result.FileSize = ZipPartHelper.TotalSize(zipPath);
            result.CompressionSuccess = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            // Same rule as the folder path: a cancel must reach RunAsync as a cancel, not be
            // recorded as a COMPRESSION failure.
            throw;
        }
        catch (Exception ex)
        {
            result.CompressionSuccess = false;
            result.ErrorStage = "COMPRESSION";
            result.Message = ex.Message;
            result.Exception = ex;
            return false;
        }
    }

    /// <summary>
    /// Encrypts every part of the backup set (the whole .zip or .001/.002/… set) and reports
    /// the real on-disk encrypted sizes. Runs before upload so the uploaded object is the
    /// encrypted one.
    /// </summary>
    private static async Task<bool> EncryptResultAsync(BackupResult result, AppSettings appSettings, RunHandle run)
    {
        // Encryption is skipped, and counts as success, when it is off or has no password. An
        // empty password therefore means the file stays unencrypted.
        var security = appSettings.Security;
        if (security == null || !security.EncryptEnabled || string.IsNullOrEmpty(security.Password))
            return true;
        // A missing file is also treated as success, so this method never fails a run that has
        // nothing on disk to encrypt.
        if (string.IsNullOrWhiteSpace(result.FilePath) || !File.Exists(result.FilePath))
            return true;

        try
        {
            run.CheckPoint();
            run.SetDetail(Loc.T("engine.encrypting"));

            // GetParts returns every volume of a split set. For example, a set of .001 to .003 is
            // encrypted volume by volume, each in its own temp file.
            var parts = ZipPartHelper.GetParts(result.FilePath);
            foreach (var part in parts)
            {
                // Skip parts already encrypted by a prior attempt — otherwise an upload
                // retry would encrypt the file again.
                if (!BackupFileCrypto.IsEncrypted(part))
                {
                    var dir = Path.GetDirectoryName(part);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // Encrypt to a temp name first, then swap it over the original.
                        // A cancel/crash mid-flight leaves the temp behind (never the half-written
                        // destination) — so the IsEncrypted() skip check stays reliable.
                        var temp = Path.Combine(dir, Path.GetRandomFileName());
                        try
                        {
                            await BackupFileCrypto.EncryptFileAsync(
                                part, temp, security.Password);
                            // The overwriting move puts the fully written ciphertext in place of
                            // the plaintext part in a single step, so a part is either all
                            // plaintext or all encrypted.
                            File.Move(temp, part, overwrite: true);
                        }
                        finally
                        {
                            // The finally block removes a leftover temp file after a failure or
                            // cancel. After a successful move the temp name no longer exists, so
                            // nothing is deleted.
                            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best-effort cleanup */ }
                        }
                    }
                }
            }

            // Encryption changes the file sizes, so FileSize is recomputed from disk; the upload
            // size and history then show the encrypted total.
            result.FileSize = ZipPartHelper.TotalSize(result.FilePath);
            AppLogger.Info("Backup file encrypted: " + result.FilePath);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancel thrown by CheckPoint ends the run as CANCELLED, not as an
            // ENCRYPT failure.
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorStage = "ENCRYPT";
            result.Message = ex.Message;
            result.Exception = ex;
            AppLogger.Error("Backup file encryption failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Uploads the finished backup to each destination in turn and writes the combined outcome into
    /// the result. Switched-off uploads count as successful, so they never lower Success.
    /// </summary>
    private async Task UploadResultAsync(BackupJob job, BackupResult result, AppSettings appSettings, UploadSession? session, RunHandle run)
    {
        // Only an empty list skips the upload here. A null list means all destinations, as in
        // BuildPlan.
        if (!job.UploadAfterBackup || job.AllowedUploadDestinations?.Count == 0)
        {
            result.UploadAttempted = false;
            result.UploadSuccess = true;
            result.UploadMessage = Loc.T("engine.upload_disabled");
            AppLogger.Info($"Upload skipped for job '{job.Name}' (remote upload is off)");
            return;
        }

        // Resume and the regular upload share the same session; attaching the run as Progress lets
        // the uploaders report bytes to the Desktop bar.
        session ??= run.Session;
        session.Progress = run;

        // Destinations blocked by the license are collected and reported but never built, so an
        // upload can succeed while some enabled destinations were not used.
        var uploaders = BuildUploaders(appSettings, job, out var blockedByLicense);
        var licenseNote = blockedByLicense.Count == 0
            ? string.Empty
            : Loc.F("engine.upload_blocked_by_license", string.Join(" ", blockedByLicense));
        foreach (var reason in blockedByLicense)
        {
            AppLogger.Warning($"Destination skipped by license: {reason}");
        }

        // With no uploader the upload counts as skipped and successful, with the license reason in
        // the message, so a run with an invalid license still completes as a local backup.
        if (uploaders.Count == 0)
        {
            result.UploadAttempted = false;
            result.UploadSuccess = true;
            result.UploadMessage = (Loc.T("engine.upload_disabled") + " " + licenseNote).Trim();

            // Diagnostic: the job asked for an upload but nothing was built — log why so a missing
            // destination is observable in the service log instead of a silent "skipped".
            var globalEnabled = LicenseEnforcement.GetEnabledDestinations(appSettings);
            // The warning is logged only when some destination was enabled or blocked. A job with
            // nothing configured anywhere stays silent.
            if (globalEnabled.Count > 0 || blockedByLicense.Count > 0)
            {
                AppLogger.Warning($"Upload skipped for '{job.Name}': uploaders=0, "
                    + $"job.UploadAfterBackup={job.UploadAfterBackup}, "
                    + $"jobAllowed={(job.AllowedUploadDestinations == null ? "null(all)" : string.Join(",", job.AllowedUploadDestinations))}, "
                    + $"enabled=[{string.Join(",", globalEnabled)}], "
                    + $"blocked=[{string.Join(" | ", blockedByLicense)}]");
            }

            return;
        }

        // From here on, UploadAttempted is true, which FinishAsync uses to send the upload
        // notification even after a cancel.
        result.UploadAttempted = true;

        // The bar's total is the size of the whole part set, not of the first file.
        run.SetPhase(
            RunPhase.Uploading,
            true,
            Path.GetFileName(result.FilePath),
            ZipPartHelper.TotalSize(result.FilePath));
        var parts = ZipPartHelper.GetParts(result.FilePath);
        bool allSuccess = true;
        var messages = new List<string>();

        // Remote cleanup ("remote retention") is best-effort: a failed listing/delete must never
        // fail a backup whose upload already succeeded — messages go in result.RemoteRetentionMessage.
        var retentionMessages = new List<string>();

        // The name prefix used by cleanup to tell this job's own files from anything else in
        // a shared upload folder: the DB name for a SQL job, the job name for a folder job.
        var namePrefix = job.JobType == JobType.Folder ? job.Name : job.Database.Database;

        // Destinations are uploaded one at a time in the order BuildUploaders produced. A failure
        // at one destination does not stop the others.
        int destinationIndex = 0;
        foreach (var uploader in uploaders)
        {
            destinationIndex++;

            // Dedicated "Uploading X (i/N)" banner + bar reset per destination.
            run.SetUploadTarget(destinationIndex, uploaders.Count, DestinationLabel(uploader));

            // Each destination gets its own full retry budget from UploadWithRetryAsync, so three
            // destinations with three attempts each can make up to nine attempts, plus the network
            // waits.
            var upload = await UploadWithRetryAsync(uploader, job, result.FilePath, parts, appSettings, session, run);

            // Messages use the uploader's type name and are joined with " | " below. For example,
            // two destinations give "FtpUploader: … | ShareUploader: …".
            messages.Add($"{uploader.GetType().Name}: {upload.Message}");

            if (!upload.Success)
            {
                allSuccess = false;
            }
            else if (job.RemoteRetention?.Enabled == true)
            {
                // Multipart uploads to the company cloud are left out of remote cleanup here.
                bool skipCloudSplitPart = parts.Count > 1 && uploader is CompanyCloudUploader;
                if (!skipCloudSplitPart)
                {
                    try
                    {
                        // Remote cleanup runs only after that destination's upload succeeded and
                        // keeps the newest KeepLastFiles files matching namePrefix.
                        var retention = await uploader.CleanupAsync(namePrefix, job.RemoteRetention.KeepLastFiles);
                        retentionMessages.Add(Loc.F("engine.remote_retention_deleted",
                            uploader.GetType().Name, retention.DeletedFiles, FormatBytesForLog(retention.FreedBytes)));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"{uploader.GetType().Name} remote retention failed", ex);
                        retentionMessages.Add(Loc.F("engine.remote_retention_error",
                            uploader.GetType().Name, ex.Message));
                    }
                }
            }
        }

        // Upload was aborted by a cancel (not a real failure) — record the run as cancelled,
        // not as a failed backup.
        if (session.IsCancelled && !allSuccess)
        {
            // A cancel is recognized only when something also failed. If every destination
            // finished before the cancel, the run is recorded as a normal success.
            MarkCancelled(result);
            result.UploadSuccess = false;
            result.UploadMessage = result.Message;
            return;
        }

        // The license note is appended after the per-destination messages, so the stored message
        // also says which destinations were left out.
        result.UploadSuccess = allSuccess;
        result.UploadMessage = string.Join(" | ", messages);
        if (licenseNote.Length > 0)
        {
            result.UploadMessage += " | " + licenseNote;
        }

        // Remote-retention outcomes are kept apart from UploadMessage and joined with newlines,
        // one line per destination.
        result.RemoteRetentionMessage = string.Join("\n", retentionMessages);

        // ErrorStage FTP_UPLOAD covers a failure at any destination type, not only FTP.
        if (!allSuccess)
        {
            result.ErrorStage = "FTP_UPLOAD";
            result.Message = result.UploadMessage;
        }
        else if (job.DeleteLocalAfterUpload && blockedByLicense.Count == 0)
        {
            // Only removes the local copy after every enabled destination reported success.
            DeleteLocalAfterUpload(result);
        }
    }

    /// <summary>
    /// Uploads one destination with classified retry: network errors (link down, DNS, refused,
    /// timeout) wait for the connection to come back, up to a fixed number of times
    /// (<see cref="NetworkWait"/>); any other error retries up to the configured attempt count.
    /// Cancellation breaks out immediately and returns the failed result.
    /// </summary>
    private static async Task<UploadResult> UploadWithRetryAsync(
        IFileUploader uploader,
        BackupJob job,
        string filePath,
        IReadOnlyList<string> parts,
        AppSettings appSettings,
        UploadSession session,
        RunHandle run)
    {
        // Cancellation does not throw here: every exit returns the last UploadResult, and the
        // callers check session.IsCancelled to decide whether the failure was a cancel.
        var retry = appSettings.UploadRetry;
        // With retry off there is exactly one attempt, and an enabled setting of 0 or less is
        // raised to 1. For example, MaxAttempts 3 with DelaySeconds 30 gives attempt 1, a 30 s
        // wait, attempt 2, a 30 s wait, attempt 3, then it stops.
        int maxAttempts = retry.Enabled ? Math.Max(1, retry.MaxAttempts) : 1;
        int networkAttempts = 0;
        // Network waits are counted apart from attempt and do not use up the regular retry budget.
        // The ninth network-classified failure ends the loop.
        const int maxNetworkAttempts = 8;
        int attempt = 1;

        UploadResult upload;
        while (true)
        {
            // A set of more than one part goes through MultipartUploader with the destination key
            // and job id. A single file is uploaded directly under its own file name.
            upload = parts.Count > 1
                ? await MultipartUploader.UploadAsync(uploader, DestinationKey(uploader), DestinationLabel(uploader), job.Id, job.Name, parts, session, run)
                : await uploader.UploadAsync(filePath, Path.GetFileName(filePath), session);

            // A cancel ends the loop right after the failed attempt, without waiting or retrying.
            if (upload.Success || session.IsCancelled)
            {
                break;
            }

            // Network outage: wait for the connection to come back instead of burning
            // retries against a dead link. Bounded in count; a destination that keeps failing at
            // the network layer is a persistent problem, not a transient one.
            if (NetworkWait.IsNetworkError(upload.Exception) || IsNetworkMessage(upload.Message))
            {
                // The pre-increment means this break is reached when a failure would be the ninth
                // network wait; the eight waits before it have already been spent.
                if (++networkAttempts > maxNetworkAttempts)
                {
                    break;
                }

                // The wait always probes the management panel's host, whatever the destination, so
                // a destination reached over another route still waits on that host.
                var host = NetworkWait.HostOf(appSettings.PanelApi.BaseUrl);
                AppLogger.Warning($"{uploader.GetType().Name} network error (net attempt {networkAttempts}/{maxNetworkAttempts}): {upload.Message} - waiting for connection...");
                run.SetDetail(DestinationLabel(uploader) + " — " + Loc.T("engine.waiting_network"));

                // Each wait lasts at most ten minutes and can be cancelled through the session
                // token. A false result ends retrying and returns the last failure.
                var back = await NetworkWait.WaitForHostAsync(host, TimeSpan.FromMinutes(10), session.Token);
                if (!back)
                {
                    break;   // cancelled while waiting (or host never returned and we gave up)
                }

                AppLogger.Info($"{uploader.GetType().Name}: network is back; retrying upload");
                continue;
            }

            // This check comes after the network branch, so only failures that are not
            // network-related use up the attempt count.
            if (attempt >= maxAttempts)
            {
                break;
            }

            // attempt is increased before logging, so the warning shows the attempt that just
            // failed as attempt - 1 and the detail line shows the next one.
            attempt++;
            AppLogger.Warning($"{uploader.GetType().Name} upload failed (attempt {attempt - 1}/{maxAttempts}): {upload.Message} - retrying in {retry.DelaySeconds}s");
            run.SetDetail(DestinationLabel(uploader) + " — " + Loc.F("engine.attempt", attempt, maxAttempts));

            try
            {
                // A cancel during the delay only ends the loop; the caller sees the failed upload
                // together with session.IsCancelled.
                await Task.Delay(TimeSpan.FromSeconds(retry.DelaySeconds), session.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return upload;
    }

    /// <summary>Fallback string classification for errors that did not carry a typed exception.</summary>
    private static bool IsNetworkMessage(string? message)
    {
        // A null or blank message is never treated as a network error, so such a failure uses a
        // regular retry.
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Plain substring matches, ignoring case, on common socket and DNS wording. Any message
        // containing "timed out" counts, including a server-side operation timeout.
        return message.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("internet is down", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
            || message.Contains("connection refused", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("unreachable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An upload interrupted by a cancel or a dropped connection leaves a pending manifest
    /// behind. Finish those before producing any new backup. Manifests whose local parts are gone
    /// or whose destination is no longer enabled are dropped. A failed resume of a manifest older
    /// than <see cref="PendingGiveUpAfter"/> no longer blocks the new backup.
    /// </summary>
    private async Task<PendingResumeOutcome> ResumePendingUploadsAsync(BackupJob job, AppSettings appSettings, UploadSession session, RunHandle run)
    {
        // The default outcome has AllSucceeded true and Attempted false, so a job with nothing
        // pending passes the check in RunAsync.
        var outcome = new PendingResumeOutcome();
        if (!job.UploadAfterBackup)
        {
            return outcome;
        }

        // Only this job's manifests are listed. Other jobs' pending uploads are left for their own
        // runs.
        var pendings = PendingUploadStore.ListForJob(job.Id);
        if (pendings.Count == 0)
        {
            return outcome;
        }

        // The uploaders are built with the same license and job filters as a regular upload. A
        // manifest is resumed only if its destination still appears here.
        var uploaders = BuildUploaders(appSettings, job, out _);
        session.Progress = run;

        foreach (var manifest in pendings)
        {
            // Checked before each manifest, so a cancel between manifests ends the resume without
            // starting another upload.
            session.Token.ThrowIfCancellationRequested();

            // The manifest is dropped when any part is missing. A set of three parts with one
            // deleted can no longer be completed, and re-uploading only the remaining parts is not
            // attempted.
            var parts = manifest.Parts.Select(p => p.Path).ToList();
            if (parts.Count == 0 || parts.Any(p => !File.Exists(p)))
            {
                // Local source files are gone — this upload can never be completed.
                AppLogger.Warning("Pending upload dropped (local parts missing): " + manifest.FirstPartPath);
                PendingUploadStore.Delete(manifest);
                continue;
            }

            // Matching uses DestinationKey, so the key written into a manifest has to stay stable
            // across language changes.
            var uploader = uploaders.FirstOrDefault(u => DestinationKey(u) == manifest.Destination);
            if (uploader == null)
            {
                // Destination no longer enabled (license/setting changed) — retrying forever is pointless.
                AppLogger.Warning("Pending upload dropped (destination " + manifest.Destination + " is not enabled): " + manifest.FirstPartPath);
                PendingUploadStore.Delete(manifest);
                continue;
            }

            // FilePath and Size hold the last manifest tried, so with several failures RunAsync
            // reports the last file while the message lists them all.
            outcome.Attempted = true;
            outcome.FilePath = manifest.FirstPartPath;
            outcome.Size = manifest.TotalBytes;

            AppLogger.Info($"Resuming pending upload: {Path.GetFileName(manifest.FirstPartPath)} -> {manifest.Destination} ({manifest.DoneCount}/{manifest.Parts.Count} parts done)");
            run.SetPhase(RunPhase.Uploading, true, Path.GetFileName(manifest.FirstPartPath), manifest.TotalBytes);
            run.SetUploadTarget(1, 1, DestinationLabel(uploader));

            // The same retry rules as a regular upload apply. Parts that the manifest already
            // marks as done are left to MultipartUploader.
            var result = await UploadWithRetryAsync(uploader, job, manifest.FirstPartPath, parts, appSettings, session, run);

            if (result.Success)
            {
                AppLogger.Info("Pending upload completed: " + Path.GetFileName(manifest.FirstPartPath) + " -> " + manifest.Destination);

                // Remote cleanup for this destination, as after a regular upload (not for the company cloud).
                if (job.RemoteRetention?.Enabled == true && uploader is not CompanyCloudUploader)
                {
                    try
                    {
                        var namePrefix = job.JobType == JobType.Folder ? job.Name : job.Database.Database;
                        await uploader.CleanupAsync(namePrefix, job.RemoteRetention.KeepLastFiles);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"{uploader.GetType().Name} remote retention failed", ex);
                    }
                }

                // If another destination still has a pending manifest for the same local files, the
                // local copy is still needed; local deletion waits for the last one.
                var otherManifestsRemain = PendingUploadStore.ListAll().Any(m => string.Equals(m.FirstPartPath, manifest.FirstPartPath, StringComparison.OrdinalIgnoreCase));
                // Local files are deleted only when DeleteLocalAfterUpload is on and no manifest
                // anywhere still points at the same first part, compared without regard to case.
                // Each part is deleted on its own, so one locked file does not keep the others.
                if (job.DeleteLocalAfterUpload && !otherManifestsRemain)
                {
                    foreach (var part in parts)
                    {
                        try { if (File.Exists(part)) File.Delete(part); }
                        catch (Exception ex) { AppLogger.Warning("Could not delete local backup part after upload: " + ex.Message); }
                    }
                }
            }
            else
            {
                // A cancel is turned into an exception here, so RunAsync ends the run as cancelled
                // and does not treat it as a failed resume.
                if (session.IsCancelled)
                {
                    throw new OperationCanceledException(session.Token);
                }

                outcome.AllSucceeded = false;
                // Age is measured from the manifest's UTC creation time. For example, a manifest
                // from 25 hours ago exceeds the 24 h limit, so a failure here lets the new backup
                // go ahead.
                if (DateTime.UtcNow - manifest.CreatedUtc > PendingGiveUpAfter)
                {
                    outcome.GaveUp = true;
                }

                // Failures from several manifests are collected into one message, each with its
                // destination label and joined with " | ".
                outcome.Message += (outcome.Message.Length > 0 ? " | " : "") + DestinationLabel(uploader) + ": " + result.Message;
            }
        }

        return outcome;
    }

    /// <summary>Stable destination id, matched against the destination stored in pending upload manifests.</summary>
    private static string DestinationKey(IFileUploader uploader) => uploader switch
    {
        SftpUploader => "SFTP",
        FtpUploader => "FTP",
        ShareUploader => "Share",
        // English, like the other keys — only DestinationLabel is localized.
        CompanyCloudUploader => "Cloud",
        PrivateCloudUploader => "PrivateCloud",
        GoogleDriveUploader => "GoogleDrive",
        _ => uploader.GetType().Name
    };

    /// <summary>
    /// "Delete local backup file after upload" switch — removes every part of the backup set
    /// once all uploads succeeded.
    /// </summary>
    private static void DeleteLocalAfterUpload(BackupResult result)
    {
        // Any failure stops the loop, so parts deleted before it stay deleted while
        // LocalDeletedAfterUpload remains false.
        try
        {
            // For a split set every volume is removed, not just FilePath.
            foreach (var part in ZipPartHelper.GetParts(result.FilePath))
            {
                if (File.Exists(part)) File.Delete(part);
            }

            // The flag is set only after the whole loop succeeds, and the note is appended to the
            // upload message shown in notifications and history.
            result.LocalDeletedAfterUpload = true;
            result.UploadMessage += " | " + Loc.T("engine.local_deleted_after_upload");
            AppLogger.Info("Local backup file deleted after successful upload: " + result.FilePath);
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Could not delete local backup after upload: " + ex.Message);
            result.UploadMessage += " | " + Loc.F("engine.local_delete_failed", ex.Message);
        }
    }

    private static long SafeFileLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Display name for logs and the progress banner. The two cloud labels are localized and can
    /// change with the language, which is why manifests store DestinationKey instead.
    /// </summary>
    private static string DestinationLabel(IFileUploader uploader) => uploader switch
    {
        SftpUploader => "SFTP",
        FtpUploader => "FTP",
        ShareUploader => "Share",
        CompanyCloudUploader => Loc.T("monitor.cloud_label"),
        PrivateCloudUploader => Loc.T("dest.private_cloud"),
        GoogleDriveUploader => "Google Drive",
        _ => uploader.GetType().Name
    };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536 gives "1.5
    /// KB", 0 gives "0 B", and 3 × 1024⁴ stays "3 TB".
    /// </summary>
    private static string FormatBytesForLog(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int i = 0;
        while (size >= 1024 && i < suffix.Length - 1) { size /= 1024; i++; }
        return $"{size:0.##} {suffix[i]}";
    }

    /// <summary>
    /// Builds one uploader per destination that is licensed, enabled and allowed for this job.
    /// blockedReasons always comes back non-null, and an empty list means no destination was held
    /// back by the license.
    /// </summary>
    private List<IFileUploader> BuildUploaders(AppSettings appSettings, BackupJob job, out List<string> blockedReasons)
    {
        var uploaders = new List<IFileUploader>();
        blockedReasons = new List<string>();

        // Returns before the license is read, so a job with uploads off causes no license lookup.
        if (!job.UploadAfterBackup)
        {
            return uploaders;
        }

        // An invalid license, or a status with no license object, builds nothing. A reason is
        // added only when destinations are enabled, so a job with none configured shows no license
        // warning.
        var licenseResult = _licenseService.GetStatus();
        if (!licenseResult.IsValid || licenseResult.License == null)
        {
            // No valid license — nothing gets built. Note why if destinations are enabled.
            var enabledButUnlicensed = LicenseEnforcement.GetEnabledDestinations(appSettings);
            if (enabledButUnlicensed.Count > 0)
            {
                blockedReasons.Add(Loc.T("engine.license_invalid") + licenseResult.Message);
            }

            return uploaders;
        }

        // Allowed keeps only enabled destinations the license permits. Blocked lists enabled
        // destinations the license refuses, each with its reason.
        var eval = LicenseEnforcement.EvaluateDestinations(licenseResult.License, appSettings);
        blockedReasons.AddRange(eval.Blocked.Select(b => b.Reason));

        IEnumerable<RemoteDestination> destinations = eval.Allowed;
        // The job filter can only narrow the licensed set. Naming a destination that is not
        // licensed or not enabled adds nothing.
        if (job.AllowedUploadDestinations != null)
        {
            destinations = destinations.Where(job.AllowedUploadDestinations.Contains);
        }

        // The upload order follows the order of eval.Allowed. A destination value with no case
        // here is skipped silently.
        foreach (var destination in destinations)
        {
            switch (destination)
            {
                case RemoteDestination.Sftp:
                    // SFTP and FTP both read appSettings.Ftp, so they share one block of host
                    // settings.
                    uploaders.Add(new SftpUploader(appSettings.Ftp));
                    break;
                case RemoteDestination.Ftp:
                    uploaders.Add(new FtpUploader(appSettings.Ftp));
                    break;
                case RemoteDestination.Share:
                    uploaders.Add(new ShareUploader(appSettings.Share));
                    break;
                case RemoteDestination.CompanyCloud:
                    uploaders.Add(new CompanyCloudUploader(appSettings.PanelApi, _licenseService, job.Name, job.Id));
                    break;
                case RemoteDestination.PrivateCloud:
                    uploaders.Add(new PrivateCloudUploader(appSettings.PrivateCloud, job.Name));
                    break;
                case RemoteDestination.GoogleDrive:
                    uploaders.Add(new GoogleDriveUploader(appSettings.GoogleDrive, job.Name));
                    break;
            }
        }

        // Logged on every build, including resume, so the service log shows how many uploaders
        // each run had and why.
        AppLogger.Info($"BuildUploaders '{job.Name}': switch={job.UploadAfterBackup}, "
            + $"jobAllowed={(job.AllowedUploadDestinations == null ? "null(all)" : string.Join(",", job.AllowedUploadDestinations))}, "
            + $"globalEnabled=[{string.Join(",", LicenseEnforcement.GetEnabledDestinations(appSettings))}], "
            + $"built={uploaders.Count}");
        return uploaders;
    }

    /// <summary>
    /// Runs local retention and then decides overall success. Every non-cancelled pipeline ends
    /// here, whatever its upload result.
    /// </summary>
    private void RunRetentionAndFinalize(BackupJob job, BackupResult result)
    {
        // Retention runs before Success is computed and even when an earlier stage failed, so old
        // files can be pruned during a failed run.
        if (job.Retention != null && job.Retention.Enabled)
        {
            result.Retention = _retentionService.Cleanup(job);
        }

        // BeforeScriptSuccess is not part of this check because a failed before script returns
        // before this method is reached. This assignment also overrides the provisional Success
        // set when the notification was sent.
        result.Success =
            result.BackupSuccess &&
            result.CompressionSuccess &&
            result.UploadSuccess &&
            result.AfterScriptSuccess;

        // On failure the message from the failing stage is kept. Only a full success replaces it.
        if (result.Success)
        {
            result.Message = "Backup completed successfully";
        }
    }

    /// <summary>
    /// Sends the backup-result notification once the file exists and, if compression is on, is
    /// compressed, before the upload starts.
    /// </summary>
    private async Task NotifyBackupFileReadyAsync(BackupResult result)
    {
        // The flag makes the notification go out only once, whether from here or from FinishAsync.
        if (result.BackupNotificationSent)
        {
            return;
        }

        if (result.Cancelled || result.ErrorStage == "CANCELLED")
        {
            return;
        }

        // Compression is checked as well because a failed compression means no usable file exists
        // yet; FinishAsync then sends the notification for the failure.
        if (!result.BackupSuccess || !result.CompressionSuccess)
        {
            return;
        }

        // Success and EndTime are provisional here so the notification reads as a good backup.
        // RunRetentionAndFinalize recomputes Success, and FinishAsync sets EndTime again.
        result.Success = true;
        if (result.EndTime == default)
        {
            result.EndTime = DateTime.Now;
        }

        await _notificationManager.SendBackupResultAsync(result);
        result.BackupNotificationSent = true;
    }

    /// <summary>
    /// Age limit for a pending manifest, counted from its creation time. After it, a failed resume
    /// no longer blocks new backups.
    /// </summary>
    private static readonly TimeSpan PendingGiveUpAfter = TimeSpan.FromHours(24);

    /// <summary>
    /// Carries the resume result back to RunAsync. GaveUp is only meaningful when AllSucceeded is
    /// false.
    /// </summary>
    private sealed class PendingResumeOutcome
    {
        public bool Attempted { get; set; }
        /// <summary>
        /// Starts as true so that "nothing resumed" and "everything resumed" pass the same way;
        /// only a failed manifest sets it to false.
        /// </summary>
        public bool AllSucceeded { get; set; } = true;
        public bool GaveUp { get; set; }
        public string Message { get; set; } = "";
        public string FilePath { get; set; } = "";
        public long Size { get; set; }
    }

    /// <summary>
    /// Records and reports the end of every run. Cancelled runs skip the backup notification and
    /// the panel check-in.
    /// </summary>
    private async Task<BackupResult> FinishAsync(BackupJob job, BackupResult result, RunHandle run)
    {
        // EndTime is always set here, replacing the provisional time from the notification, so
        // duration covers the whole run.
        result.EndTime = DateTime.Now;

        // History is written before app state and notifications, so the panel check-in started
        // below can include this entry.
        _historyStore.Add(new BackupHistory
        {
            JobName = job.Name,
            DatabaseName = result.DatabaseName,
            FilePath = result.FilePath,
            FileSize = result.FileSize,
            StartTime = result.StartTime,
            EndTime = result.EndTime,
            Success = result.Success,
            Uploaded = result.UploadAttempted,
            UploadSuccess = result.UploadSuccess,
            CompressionSuccess = result.CompressionSuccess,
            Message = result.Message,
            RetentionDeletedFiles = result.Retention?.DeletedFiles ?? 0,
            RetentionFreedBytes = result.Retention?.FreedBytes ?? 0,
            ErrorStage = result.ErrorStage,
            Source = AppLog.CurrentSource == DesktopLogSource.DesktopService ? "service" : "desktop"
        });

        // The state is loaded again, not reused from RunAsync, so counter changes made by other
        // runs in the meantime are kept.
        await AppStateGate.WaitAsync();
        try
        {
            var appState = await _appStateStore.LoadAsync();

            if (result.Success)
            {
                appState.LastBackupTime = result.EndTime;
                appState.LastBackupFile = result.FilePath;
                appState.SuccessfulRuns++;
            }
            else
            {
                appState.LastError = result.Message;
                appState.FailedRuns++;
            }

            // Same clamp as the increment in RunAsync: a count of 0 stays 0 and never goes negative.
            appState.ActiveRuns = Math.Max(0, appState.ActiveRuns - 1);
            await _appStateStore.SaveAsync(appState);
        }
        finally { AppStateGate.Release(); }

        // The run is completed before logging and notifying, so the Desktop sees the end state
        // even if a notification call later throws.
        run.Complete(result);
        LogFinished(job, result);

        // A cancel returns here: a backup notification is never sent, and the upload notification
        // is sent only if an upload had started.
        if (result.ErrorStage == "CANCELLED")
        {
            AppLogger.Info("Backup cancelled: " + job.Name);

            // A cancel that hit the upload still reports the upload outcome; plain cancels skip this.
            if (result.UploadAttempted)
            {
                await _notificationManager.SendUploadResultAsync(result);
            }

            return result;
        }

        // Skipped when NotifyBackupFileReadyAsync already reported the file, so a failed upload
        // produces only the upload notification after the earlier backup notice.
        if (!result.BackupNotificationSent)
        {
            await _notificationManager.SendBackupResultAsync(result);
        }

        await _notificationManager.SendUploadResultAsync(result);

        // The panel check-in is started without being awaited, with fresh settings, and every
        // exception is swallowed, so a panel that cannot be reached never delays or fails the
        // backup result.
        _ = Task.Run(async () =>
        {
            try
            {
                var settings = _settingsStore.Load();
                await _panelApiClient.CheckInWithResultAsync(settings.PanelApi, _licenseService, _historyStore);
            }
            catch
            {
            }
        });

        // The final log line matches the state in history: finished, or finished with the error
        // message.
        if (result.Success)
        {
            AppLogger.Info("Backup finished: " + job.Name);
        }
        else if (result.Cancelled || result.ErrorStage == "CANCELLED")
        {
            AppLogger.Info("Backup cancelled: " + job.Name);
        }
        else
        {
            AppLogger.Warning("Backup finished with error: " + job.Name + " — " + result.Message);
        }

        return result;
    }
}
