/*
 * Carries out backup commands received from the remote panel, one batch at a time. Only one caller
 * of DispatchAsync runs batches. Commands that arrive meanwhile are queued and drained by that
 * same caller after its batch. Each command is first claimed in the command log so that another
 * process or an earlier run does not repeat it. It is then routed to JobRunner or VmBackupService
 * by its type, and its outcome is always written to the log and reported back to the panel.
 */
using System.Collections.Generic;
using System.Linq;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Logging;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.Core.VmBackup;

namespace BackupManager.Core.Engine;

/// <summary>
/// Executes backup commands queued from the remote panel.
/// Reuses the same JobRunner/BackupEngine path as scheduled and IPC runs,
/// so license checks, double-backup guards and notifications all apply.
/// Command type convention: "backup" (and any unknown/empty type) runs a
/// database/job backup by job name; "vm-backup"/"vm"/"vmbackup" runs the
/// named VM backup job. Job token "all"/"*" (or Persian "همه") means every
/// enabled job.
/// </summary>
public sealed class RemoteCommandDispatcher
{
    private readonly JobRunner _runner;
    private readonly IJobStore _jobStore;
    private readonly NotificationManager _notifications;
    private readonly RemoteCommandLogStore _commandLog;
    private readonly PanelApiClient _panelApi;
    private readonly VmBackupService? _vmService;
    /// <summary>
    /// Holds 1 while some caller is running batches and 0 otherwise; it is swapped atomically so
    /// that only one caller wins.
    /// </summary>
    private int _running;
    private readonly object _queueSync = new();
    /// <summary>
    /// Holds commands that arrived while a batch was running; it is guarded by _queueSync and
    /// emptied by the running caller.
    /// </summary>
    private readonly Queue<PanelCommand> _pending = new();

    public RemoteCommandDispatcher(JobRunner runner, IJobStore jobStore, NotificationManager notifications, RemoteCommandLogStore commandLog, PanelApiClient panelApi, VmBackupService? vmService = null)
    {
        _runner = runner;
        _jobStore = jobStore;
        _notifications = notifications;
        _commandLog = commandLog;
        _panelApi = panelApi;
        _vmService = vmService;
    }

    public async Task DispatchAsync(IReadOnlyList<PanelCommand> commands)
    {
        if (commands.Count == 0) return;

        // Single worker: backups must not run concurrently. If a batch is already
        // running, queue the new commands (processed FIFO after the current batch).
        // The flag is tested under the lock the drain loop holds when it finds the queue empty
        // and clears the flag, so commands are never queued after the last drain.
        lock (_queueSync)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                foreach (var cmd in commands)
                    _pending.Enqueue(cmd);
                AppLogger.Warning($"Remote commands queued ({commands.Count}): previous batch is still running");
                return;
            }
        }

        try
        {
            await RunBatchAsync(commands);

            // Keeps draining until the queue is found empty under the lock, so commands queued
            // during a batch run after it in arrival order.
            while (true)
            {
                PanelCommand[] queued;
                lock (_queueSync)
                {
                    if (_pending.Count == 0) { Interlocked.Exchange(ref _running, 0); break; }
                    queued = _pending.ToArray();
                    _pending.Clear();
                }
                AppLogger.Info($"Running {queued.Length} queued remote command(s)");
                await RunBatchAsync(queued);
            }
        }
        catch
        {
            // Clearing the flag on failure lets the next DispatchAsync call run even if a batch
            // threw.
            Interlocked.Exchange(ref _running, 0);
            throw;
        }
    }

    private async Task RunBatchAsync(IReadOnlyList<PanelCommand> commands)
    {
        foreach (var cmd in commands)
        {
            // A command already completed here is only reported again to the panel, and a command
            // claimed elsewhere is skipped. Only a fresh claim runs.
            var claim = _commandLog.TryClaim(cmd.Id);
            if (claim.AlreadyCompleted)
            {
                AppLogger.Info($"Remote command {cmd.Id} already completed locally; re-ACK (success={claim.Success})");
                _panelApi.ReportCommandResult(cmd.Id, claim.Success, claim.Error);
                continue;
            }
            if (!claim.CanRun)
            {
                AppLogger.Info($"Remote command {cmd.Id} skipped: claimed by another process");
                continue;
            }

            var success = false;
            string? error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(cmd.Job))
                {
                    error = Localization.Loc.T("remote.job_name_empty");
                    await NotifyFailAsync(cmd, error);
                    // The continue still passes through finally, so an empty job name is logged
                    // and reported as a failure with its error text.
                    continue;
                }

                var type = cmd.Type;
                if (type is "vm-backup" or "vm" or "vmbackup")
                    success = await RunVmAsync(cmd);
                else
                    success = await RunJobAsync(cmd);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Remote command {cmd.Id} failed: {ex.Message}");
                error = ex.Message;
                await NotifyFailAsync(cmd, ex.Message);
            }
            finally
            {
                // Runs on every path out of the try, so the log and the panel always get an
                // outcome. When an exception was caught, success stays false and the exception
                // message becomes the error.
                _commandLog.Complete(cmd.Id, success, error);
                _panelApi.ReportCommandResult(cmd.Id, success, error);
            }
        }
    }

    /// <summary>
    /// Returns true once a run was attempted, whatever the backup result. It returns false only
    /// when nothing matched, after sending a failure notification.
    /// </summary>
    private async Task<bool> RunJobAsync(PanelCommand cmd)
    {
        var jobs = await _jobStore.GetAllAsync();
        if (IsAllToken(cmd.Job))
        {
            var all = jobs.Where(j => j.Enabled).ToList();
            if (all.Count == 0)
            {
                await NotifyFailAsync(cmd, Localization.Loc.T("remote.no_jobs"));
                return false;
            }
            AppLogger.Info($"Remote backup ALL: {all.Count} job(s)");
            // Jobs run one after another through JobRunner, so each gets its own license and lock
            // checks. One failure or exception does not stop the rest.
            foreach (var job in all)
            {
                try
                {
                    var r = await _runner.RunAsync(job);
                    AppLogger.Info($"Remote backup {(r.Success ? "OK" : "FAILED")}: {job.Name} {r.Message}");
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Remote backup {job.Name} failed: {ex.Message}");
                }
            }
            return true;
        }

        // Job names match ignoring case; if names are duplicated, the first stored job wins.
        var match = jobs.FirstOrDefault(j =>
            string.Equals(j.Name, cmd.Job, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            await NotifyFailAsync(cmd, Localization.Loc.F("remote.job_not_found", cmd.Job));
            return false;
        }
        AppLogger.Info($"Remote backup command: {match.Name}");
        var result = await _runner.RunAsync(match);
        AppLogger.Info($"Remote backup {(result.Success ? "OK" : "FAILED")}: {match.Name} {result.Message}");
        return true;
    }

    private static bool IsAllToken(string job)
    {
        // Only exact tokens count after trimming, so "ALL" in capitals is treated as a job name,
        // not as every job.
        var t = job.Trim();
        return t is "all" or "*" or "همه" or "همه\u200Cی jobها" or "همه jobها";
    }

    private async Task<bool> RunVmAsync(PanelCommand cmd)
    {
        if (_vmService is null)
        {
            await NotifyFailAsync(cmd, "VM backup module is not available");
            return false;
        }
        // For the all token only enabled VM jobs are kept; for a single name, disabled jobs can
        // still be matched and run.
        var jobs = _vmService.Jobs.GetAll().Where(j => !IsAllToken(cmd.Job) || j.Enabled).ToList();
        if (IsAllToken(cmd.Job))
        {
            if (jobs.Count == 0)
            {
                await NotifyFailAsync(cmd, Localization.Loc.T("remote.no_jobs"));
                return false;
            }
            AppLogger.Info($"Remote VM backup ALL: {jobs.Count} job(s)");
            foreach (var job in jobs)
            {
                try
                {
                    var r = await _vmService.Backup(job);
                    AppLogger.Info($"Remote VM backup {(r.Success ? "OK" : "FAILED")}: {job.Name} {r.Error ?? ""}");
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Remote VM backup {job.Name} failed: {ex.Message}");
                }
            }
            return true;
        }

        // A single VM job is found by its job name or its VM name, both compared ignoring case.
        var match = jobs.FirstOrDefault(j =>
            string.Equals(j.Name, cmd.Job, StringComparison.OrdinalIgnoreCase)
            || string.Equals(j.VmName, cmd.Job, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            await NotifyFailAsync(cmd, Localization.Loc.F("remote.job_not_found", cmd.Job));
            return false;
        }
        AppLogger.Info($"Remote VM backup command: {match.Name}");
        var result = await _vmService.Backup(match);
        AppLogger.Info($"Remote VM backup {(result.Success ? "OK" : "FAILED")}: {match.Name} {result.Error ?? ""}");
        return true;
    }

    private async Task NotifyFailAsync(PanelCommand cmd, string message)
    {
        AppLogger.Warning($"Remote command rejected: {cmd.Type} {cmd.Job}: {message}");
        // Failures that never reached a backup are sent through the normal backup notification
        // channel. The job name is used as the database name, or the command type when the name is
        // blank.
        await _notifications.SendBackupResultAsync(new BackupResult
        {
            Success = false,
            StartTime = DateTime.Now,
            EndTime = DateTime.Now,
            DatabaseName = string.IsNullOrWhiteSpace(cmd.Job) ? cmd.Type : cmd.Job,
            Message = Localization.Loc.F("remote.failed", message),
            ErrorStage = "REMOTE_COMMAND"
        });
    }
}
