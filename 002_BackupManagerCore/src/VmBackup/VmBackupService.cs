/*
 * Gates every virtual machine operation on the licence, then runs it against the Hyper-V or VMware
 * engine chosen by the host or job type. A backup takes a per-VM in-process semaphore and checks
 * the operation store for a busy VM. It records a VmOperation, exports the machine while polling
 * the export folder for progress, and can then hand the folder to the shared archive pipeline for
 * compression, upload and retention. Restore and verify first turn a folder, zip or 7z part set,
 * or encrypted set into a plain extracted folder in a temp directory, and delete that directory
 * afterwards. Running operations are tracked in ActiveOps and _cancels under the operation Id, and
 * Cancel uses those entries to stop them.
 */
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.Engine;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Notifications;
using BackupManager.Core.Security;
using Ionic.Zip;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// Top-level VM backup/restore service. Licensing is enforced centrally here
/// before any engine is called.
/// </summary>
public sealed class VmBackupService
{
    private readonly VmHostStore _hosts;
    private readonly VmJobStore _jobs;
    private readonly VmOperationStore _operations;
    private readonly LicenseService _licenseService;
    private readonly RunTracker _runTracker;
    private readonly BackupEngine _backupEngine;
    private readonly SettingsStore _settingsStore;
    private readonly NotificationManager _notificationManager;
    private readonly HyperVEngine _hyperV = new();
    private readonly VmwareEngine _vmware = new();
    /// <summary>
    /// One SemaphoreSlim(1,1) per VmId, created on first use and never removed, so two backups of
    /// the same VM in this process cannot overlap.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _vmLocks
        = new();
    /// <summary>
    /// Linked token sources of running operations, keyed by operation Id, so Cancel can reach them;
    /// each entry is removed in the owning method's finally block.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _cancels
        = new();
    /// <summary>
    /// In-memory view of operations still in progress, keyed by operation Id; entries are added
    /// when work starts and removed in finally.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentDictionary<string, VmOperation> ActiveOps { get; } = new();

    public VmBackupService(VmHostStore hosts, VmJobStore jobs, VmOperationStore operations,
        LicenseService licenseService, RunTracker? runTracker = null,
        BackupEngine? backupEngine = null, SettingsStore? settingsStore = null,
        NotificationManager? notificationManager = null)
    {
        _hosts = hosts; _jobs = jobs; _operations = operations;
        _licenseService = licenseService;
        // The optional services are stored even when null; Backup, PrepareRestorePathAsync and the
        // notify methods check them for null before use.
        _runTracker = runTracker!;
        _backupEngine = backupEngine!;
        _settingsStore = settingsStore!;
        _notificationManager = notificationManager!;
        // crash leftovers: stale credential files and operations left Running,
        // both swept once, before the first real work.
        PowerShellRunner.CleanupStaleCreds();
        // Failures of the stale-operation sweep are swallowed, so a store problem cannot stop the
        // service from being constructed.
        try { _operations.MarkStaleAsInterrupted(); } catch { }
    }

    public VmHostStore Hosts => _hosts;
    public VmJobStore Jobs => _jobs;
    public VmOperationStore Operations => _operations;
    public HyperVEngine HyperV => _hyperV;
    public VmwareEngine Vmware => _vmware;

    /// <summary>
    /// Any type other than VMware, including unknown values, falls through to the Hyper-V engine.
    /// </summary>
    public IVmBackupEngine EngineFor(HypervisorType type) => type == HypervisorType.VMware ? _vmware : _hyperV;

    /// <summary>Licensing gate for VM Backup. When blocked, returns a failed
    /// engine result with a human-readable message.</summary>
    private (LicenseInfo License, VmBackupResult? Blocked) Gate()
    {
        // The licence is read fresh on every call, so a licence change applies to the next
        // operation without a restart.
        var license = _licenseService.GetStatus().License;
        if (!LicenseEnforcement.CanUseVmBackup(license, out var error))
            return (license, VmEngineShared.Fail(error ?? "VM Backup is not licensed"));
        return (license, null);
    }

    public List<VmInfo> ListVms(VmHost host)
    {
        // Only the Blocked part of the gate is used; a non-null value means the licence refused
        // the operation.
        var gate = Gate().Blocked;
        if (gate is not null) throw new InvalidOperationException(gate.Error);
        // Blocks the caller on the async engine call; a blocked licence surfaces as an
        // InvalidOperationException here instead of a failed result.
        return EngineFor(host.Type).ListVmsAsync(host, default).GetAwaiter().GetResult();
    }

    public VmInfo TestConnection(VmHost host)
    {
        var gate = Gate().Blocked;
        if (gate is not null) throw new InvalidOperationException(gate.Error);
        var info = EngineFor(host.Type).TestConnectionAsync(host, default).GetAwaiter().GetResult();
        // The host is saved only after the test returns; if the engine throws, the host is not
        // persisted.
        _hosts.Save(host);
        return info;
    }

    /// <summary>
    /// The ordered phase chain a VM job's archive pipeline will report on its
    /// live row — mirrors exactly which of these the pipeline will actually
    /// run, from the job's own toggles.
    /// </summary>
    public static List<RunPhase> BuildVmPlan(VmBackupJob job, bool compressEnabled, bool hasUploadDestinations)
    {
        // Export is always first. For example, verify on, archive on, compression off and uploads
        // available gives VmExport, VmVerify, Uploading, Retention.
        var plan = new List<RunPhase> { RunPhase.VmExport };
        if (job.VerifyAfterBackup) plan.Add(RunPhase.VmVerify);
        if (job.ArchiveAfterExport)
        {
            if (compressEnabled) plan.Add(RunPhase.Compressing);
            if (hasUploadDestinations) plan.Add(RunPhase.Uploading);
            // Retention is added whenever archiving is on, even when neither compression nor
            // upload applies.
            plan.Add(RunPhase.Retention);
        }
        return plan;
    }

    /// <summary>
    /// Whether a VM job would have anything to upload at all. A null
    /// UploadTargets means every enabled destination.
    /// </summary>
    public static bool HasUploadForJob(VmBackupJob job, AppSettings settings)
    {
        // Without archiving nothing reaches the upload stage, so the destinations are not
        // consulted.
        if (!job.ArchiveAfterExport) return false;
        var enabled = BackupManager.Core.Licensing.LicenseEnforcement.GetEnabledDestinations(settings);
        if (job.UploadTargets is null) return enabled.Count > 0;
        // An empty, non-null target list yields false; otherwise at least one listed target must
        // be among the enabled destinations.
        return job.UploadTargets.Any(enabled.Contains);
    }

    /// <summary>
    /// Writes a VM job's last-run state (time+result) back into its own persisted
    /// definition. Scoped to just that one job's entity, not a whole-list replace.
    /// </summary>
    private void SaveJobRunState(VmBackupJob job, string lastResult)
    {
        try
        {
            // Reloads the stored copy by Id instead of saving the caller's object, so only the run
            // time and result change; if the job was deleted meanwhile, nothing is written.
            var persisted = _jobs.GetAll().FirstOrDefault(j => j.Id == job.Id);
            if (persisted is null) return;
            persisted.LastRunUtc = DateTime.UtcNow;
            persisted.LastResult = lastResult;
            _jobs.Save(persisted);
        }
        catch (Exception ex) { AppLogger.Warning("SaveJobRunState failed: " + ex.Message); }
    }

    /// <summary>
    /// Full job lifecycle: export -> (verify) -> (archive -> compress -> upload ->
    /// retention) -> cleanup.
    /// Same-VM serialization is checked in-process (SemaphoreSlim) AND in the DB.
    /// </summary>
    public async Task<VmBackupResult> Backup(VmBackupJob job, CancellationToken ct = default)
    {
        // The licence is checked before any lock or record is created, so a blocked call leaves no
        // trace in the stores.
        var gate = Gate().Blocked;
        if (gate is not null) return gate;
        var host = _hosts.Get(job.HostId);
        if (host is null) return VmEngineShared.Fail("host not found: " + job.HostId);
        // Archiving needs the BackupEngine; a job that asks for it fails here before any export
        // starts when none was supplied.
        if (job.ArchiveAfterExport && _backupEngine is null)
            return VmEngineShared.Fail("archive pipeline is not available (BackupEngine missing)");

        var sem = _vmLocks.GetOrAdd(job.VmId, _ => new SemaphoreSlim(1, 1));
        // Wait(0) does not block: a second backup of the same VM fails at once. This return
        // happens before the try, so the semaphore that was not taken is not released.
        if (!sem.Wait(0)) return VmEngineShared.Fail("another operation is already running on this VM");
        VmOperation op = new();
        RunHandle? run = null;
        CancellationTokenSource? cts = null;
        try
        {
            // The database check runs inside the try so that the finally block releases the
            // semaphore on this early return. It covers operations recorded as running that the
            // in-process lock cannot see.
            if (_operations.IsVmBusy(job.VmId))
                return VmEngineShared.Fail("another operation is already running on this VM (db lock)");

            op = new VmOperation
            {
                HostId = host.Id,
                VmId = job.VmId,
                VmName = job.VmName,
                Type = job.Type,
                Kind = VmOperationKind.Backup,
                JobId = job.Id,
            };
            // The operation is visible in ActiveOps before it is saved, so a Cancel call from this
            // point on can find it.
            ActiveOps[op.Id] = op;

            // Missing settings fall back to defaults, which means compression is off and no upload
            // destinations are enabled for the plan.
            var settings = _settingsStore?.Load() ?? new AppSettings();
            var plan = BuildVmPlan(job, settings.Compression?.Enabled ?? false, HasUploadForJob(job, settings));
            if (_runTracker is not null)
            {
                // The run is registered as scheduled, and the plan is set before any phase is
                // reported so the live row shows the full phase chain.
                run = _runTracker.Begin(ToMonitorJob(job), null, scheduled: true);
                run.SetPlan(plan);
            }
            // Either the caller's token or the run tracker's own cancel stops the export; with no
            // run, only the caller's token counts.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct, run?.Token ?? default);
            _cancels[op.Id] = cts;
            // Saved after the cancel source is registered, so a persisted running operation can
            // always be cancelled through _cancels.
            _operations.Save(op);

            VmBackupResult result;
            try
            {
                result = await RunExportAsync(host, job, op, run, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown during export is recorded on the operation, the run and
                // the job, and no notification is sent.
                op.Status = "Cancelled";
                op.EndTime = DateTime.UtcNow;
                _operations.Save(op);
                CompleteRun(run, success: false, cancelled: true, "cancelled");
                SaveJobRunState(job, "Cancelled");
                return VmEngineShared.Fail("cancelled");
            }

            // An unsuccessful result counts as Cancelled instead of Failed when cancellation was
            // requested, even if the engine returned normally.
            op.Status = result.Success ? "Succeeded" : (cts.IsCancellationRequested ? "Cancelled" : "Failed");
            op.Error = result.Error;
            op.Bytes = result.Bytes;
            op.BackupPath = result.BackupPath;
            op.EndTime = DateTime.UtcNow;
            // Speed uses the full operation duration and is clamped to at least 0.001 s. For
            // example, 2147483648 bytes over 100 s gives 2048 / 100 = 20.48 MB/s.
            if (op.Duration is { } d && result.Bytes > 0)
                op.SpeedMBps = Math.Round(result.Bytes / 1024d / 1024d / Math.Max(0.001, d.TotalSeconds), 2);
            // On failure the last reported progress is kept, so the stored record shows how far
            // the export got.
            op.ProgressPercent = result.Success ? 100 : op.ProgressPercent;
            _operations.Save(op);
            if (!result.Success)
            {
                CompleteRun(run, success: false, cancelled: cts.IsCancellationRequested, result.Error);
                SaveJobRunState(job, "Failed");
                AppLogger.Info($"VM backup FAILED {job.VmName}: {op.Error ?? op.Bytes.ToString()}");
                // Failures are always notified with uploadAttempted false; the notify method
                // itself skips operations marked Cancelled.
                await NotifyBackupResultAsync(job, result, op, uploadAttempted: false);
                return result;
            }

            // Export is on disk, just not archived/uploaded yet. StageTitle tells
            // the notification which stage this one is: proof of backup first,
            // before the archive and upload work even starts.
            var exportStageTitle = job.VerifyAfterBackup ? Loc.T("notif.stage_vm_export_verify") : Loc.T("notif.stage_vm_export");
            // The stage notification goes out before the archive work, so a proof of the export is
            // sent even if compression or upload fails later.
            await NotifyStageAsync(job, result, op, exportStageTitle);

            if (!job.ArchiveAfterExport)
            {
                // Without archiving, the export itself is the finished backup and the run
                // completes here.
                CompleteRun(run, success: true, cancelled: false, Loc.T("vm.backup_ok"));
                SaveJobRunState(job, "Succeeded");
                AppLogger.Info($"VM backup OK {job.VmName}: {op.Bytes}");
                await NotifyBackupResultAsync(job, result, op, uploadAttempted: false);
                return result;
            }

            // export -> archive pipeline (compress/upload/retention) -> cleanup
            var folderJob = ToFolderJob(job, result.BackupPath!);
            var archive = await _backupEngine.RunAsync(folderJob, run?.Session, run);
            var finalPath = archive.Success ? archive.FilePath : result.BackupPath;
            // The operation is Cancelled when the pipeline reports the CANCELLED stage, the same
            // marker CompleteRun writes, or when the run tracker was cancelled.
            op.Status = archive.Success ? "Succeeded" : (archive.ErrorStage == "CANCELLED" || (run?.IsCancelled ?? false) ? "Cancelled" : "Failed");
            op.Error = archive.Success ? null : archive.Message;
            // The archive size is preferred; when the pipeline reports no size, the raw export
            // size is kept.
            op.Bytes = archive.FileSize > 0 ? archive.FileSize : result.Bytes;
            op.BackupPath = finalPath;
            op.EndTime = DateTime.UtcNow;
            op.ProgressPercent = archive.Success ? 100 : op.ProgressPercent;
            // Speed is recomputed over the whole export plus archive duration, using the size
            // chosen above.
            if (op.Duration is { } d2 && op.Bytes > 0)
                op.SpeedMBps = Math.Round(op.Bytes / 1024d / 1024d / Math.Max(0.001, d2.TotalSeconds), 2);
            _operations.Save(op);

            // DeleteExportAfterArchive: the plain export folder is only cleaned up
            // after its own archive succeeds — never before
            if (job.DeleteExportAfterArchive && archive.Success
                && !string.IsNullOrEmpty(finalPath) && File.Exists(finalPath)
                && !string.IsNullOrEmpty(result.BackupPath)
                && Directory.Exists(result.BackupPath)
                && !string.Equals(Path.GetFullPath(result.BackupPath), Path.GetFullPath(exportRoot(job)), StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is only logged; the backup still counts as successful.
                try { Directory.Delete(result.BackupPath, recursive: true); AppLogger.Info("VM export folder deleted after archive: " + result.BackupPath); }
                catch (Exception ex) { AppLogger.Warning("VM export cleanup failed: " + ex.Message); }
            }

            // Stores op.Status (Succeeded, Cancelled or Failed) as the job's last result.
            SaveJobRunState(job, op.Status);
            AppLogger.Info($"VM backup {(archive.Success ? "OK" : "FAILED")} {job.VmName}: {op.Error ?? op.Bytes.ToString()}");
            return new VmBackupResult
            {
                Success = archive.Success,
                Error = archive.Success ? null : archive.Message,
                BackupPath = finalPath,
                Bytes = op.Bytes,
                VmId = job.VmId,
                VmName = job.VmName,
            };
        }
        catch (Exception ex)
        {
            // must surface, not hang
            op.Status = "Failed"; op.Error = ex.Message; op.EndTime = DateTime.UtcNow;
            // Any unexpected exception is recorded on the operation and closes the run as failed,
            // so neither the stored record nor the live row stays in Running.
            _operations.Save(op);
            CompleteRun(run, success: false, cancelled: false, ex.Message);
            return VmEngineShared.Fail(ex.Message);
        }
        finally
        {
            // Cleanup runs on every path after the lock was taken; the semaphore is released last,
            // so a new backup of this VM cannot start while this one's entries are still present.
            if (cts is not null) { _cancels.TryRemove(op.Id, out _); cts.Dispose(); }
            ActiveOps.TryRemove(op.Id, out _);
            run?.Dispose();
            sem.Release();
        }
    }

    public async Task<VmBackupResult> Restore(VmRestoreRequest request, CancellationToken ct = default)
    {
        var gate = Gate().Blocked;
        if (gate is not null) return gate;
        // The target host is tried first, then the source host as a fallback when the target Id is
        // missing or unknown.
        var host = _hosts.Get(request.TargetHostId ?? request.HostId) ?? _hosts.Get(request.HostId);
        if (host is null) return VmEngineShared.Fail(
            "target host not found (id=" + (request.TargetHostId ?? request.HostId) + ") — the host of this backup may have been deleted; re-add it");
        // TargetHostName is rewritten only when an explicit target Id resolves to a stored host.
        if (!string.IsNullOrEmpty(request.TargetHostId)
            && _hosts.Get(request.TargetHostId) is { } resolved)
            request.TargetHostName = resolved.HostOrLocal;
        // capture before PrepareRestorePathAsync, which rewrites BackupPath to the
        // extracted cache folder.
        var originalLabel = Path.GetFileName((request.BackupPath ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Trailing separators are trimmed first, so a folder path such as D:\exports\vm1\ gives
        // the label vm1; an empty result becomes "restore".
        if (string.IsNullOrWhiteSpace(originalLabel)) originalLabel = "restore";
        string? tempExtract;
        try
        {
            // An archive that cannot be opened fails the restore before any operation record, lock
            // or cancel entry exists.
            tempExtract = await PrepareRestorePathAsync(request, ct);
        }
        catch (Exception ex)
        {
            return VmEngineShared.Fail("cannot open backup archive: " + ex.Message);
        }
        var op = new VmOperation
        {
            HostId = host.Id,
            VmId = "restore-" + Guid.NewGuid().ToString("N")[..8],
            VmName = originalLabel,
            Type = host.Type,
            Kind = VmOperationKind.Restore,
        };
        var sem = _vmLocks.GetOrAdd(op.VmId, _ => new SemaphoreSlim(1, 1));
        // On this early exit the extracted temp folder is deleted at once, because the finally
        // block below is not reached.
        if (!sem.Wait(0)) { CleanupTemp(tempExtract); return VmEngineShared.Fail("another operation is already running"); }
        ActiveOps[op.Id] = op;
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cancels[op.Id] = cts;
        try
        {
            _operations.Save(op);
            // The engine receives the request with BackupPath already rewritten to the extracted
            // folder when an archive was given.
            var result = await EngineFor(host.Type).RestoreAsync(host, request, op, cts.Token);
            op.Status = result.Success ? "Succeeded" : (cts.IsCancellationRequested ? "Cancelled" : "Failed");
            op.Error = result.Error; op.EndTime = DateTime.UtcNow;
            _operations.Save(op);
            return result;
        }
        catch (OperationCanceledException)
        {
            op.Status = "Cancelled"; op.EndTime = DateTime.UtcNow; _operations.Save(op);
            return VmEngineShared.Fail("cancelled");
        }
        catch (Exception ex)
        {
            op.Status = "Failed"; op.Error = ex.Message; op.EndTime = DateTime.UtcNow; _operations.Save(op);
            return VmEngineShared.Fail(ex.Message);
        }
        finally
        {
            _cancels.TryRemove(op.Id, out _);
            ActiveOps.TryRemove(op.Id, out _);
            // The temp extraction is removed whatever the outcome; CleanupTemp ignores null, which
            // is the plain-folder case.
            CleanupTemp(tempExtract);
            sem.Release();
            // The key is this restore's own id, so its lock goes with it.
            _vmLocks.TryRemove(op.VmId, out _);
        }
    }

    public VmBackupResult Verify(string backupPath)
    {
        var gate = Gate().Blocked;
        if (gate is not null) return gate;
        var request = new VmRestoreRequest { BackupPath = backupPath };
        string? temp = null;
        try
        {
            // Blocks on preparation; for an archive this rewrites request.BackupPath to the
            // extracted manifest folder, which is what VerifyFolder then checks.
            temp = PrepareRestorePathAsync(request, CancellationToken.None).GetAwaiter().GetResult();
            // Any exception, including a failed extraction, becomes a failed result instead of
            // being thrown.
            return VmEngineShared.VerifyFolder(request.BackupPath, null, default);
        }
        catch (Exception ex)
        {
            return VmEngineShared.Fail("cannot open backup archive: " + ex.Message);
        }
        finally { CleanupTemp(temp); }
    }

    public void Cancel(string operationId)
    {
        if (string.IsNullOrEmpty(operationId)) return;
        // An unknown or already finished Id is ignored without an error.
        if (_cancels.TryGetValue(operationId, out var cts))
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            AppLogger.Info("VM operation cancel requested: " + operationId);
        }
        // Marks the in-memory copy at once so views of ActiveOps show the cancel; the stored
        // status is written by the operation itself when it ends.
        if (ActiveOps.TryGetValue(operationId, out var op)) op.Status = "Cancelled";
    }

    /// <summary>
    /// Runs one export and feeds the VM's own RunHandle. The export folder is
    /// polled here for bytes on disk; the poll is cancelled the instant export
    /// finishes.
    /// </summary>
    private async Task<VmBackupResult> RunExportAsync(VmHost host, VmBackupJob job, VmOperation op, RunHandle? run, CancellationToken ct)
    {
        long estimate = 0;
        // A failed size query leaves the estimate at 0; progress then reports raw bytes against 0
        // and the finishing detail is never shown.
        try { estimate = await EngineFor(job.Type).GetVmSizeBytesAsync(host, job.VmId, ct); } catch { }
        run?.SetPhase(RunPhase.VmExport, parallel: false, detail: job.VmName, expectedTotalBytes: estimate);
        if (run is null)
            return await EngineFor(job.Type).BackupAsync(host, job, op, ct);

        using var pollCts = new CancellationTokenSource();
        // The poll uses its own token, not the export token, so it stops only when the finally
        // block below cancels it.
        var poll = Task.Run(async () =>
        {
            while (!pollCts.Token.IsCancellationRequested)
            {
                try { await Task.Delay(1000, pollCts.Token); } catch (TaskCanceledException) { return; }
                try
                {
                    // Ticks are skipped once the run has moved past the export phase, for example
                    // to verify, so the poll does not overwrite a later phase's progress.
                    if (run.Phase != RunPhase.VmExport) continue;
                    var folder = op.BackupPath;
                    // Ticks are skipped until op.BackupPath names an existing folder.
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                    var bytes = DirectorySize(folder);
                    run.Report(bytes, estimate);
                    // Once the bytes on disk reach the estimate, the bar is full but the export is
                    // still running, so the detail text changes instead.
                    if (estimate > 0 && bytes >= estimate) run.SetDetail(Loc.T("vm.export_finishing"));
                }
                catch { }
            }
        }, CancellationToken.None);
        try
        {
            return await EngineFor(job.Type).BackupAsync(host, job, op, ct, run);
        }
        finally
        {
            // Stops the poll and waits for it, so no progress report arrives after the export
            // result is returned.
            pollCts.Cancel();
            try { await poll; } catch { }
        }
    }

    private static long DirectorySize(string path)
    {
        long total = 0;
        try
        {
            // Reparse points are skipped, so linked folders are not counted twice or followed in a
            // loop; inaccessible entries are ignored.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", opts))
                try { total += file.Length; } catch { }
        }
        catch { }
        return total;
    }

    /// <summary>Adapts the VM job into the engine's BackupJob shape for the
    /// run tracker.</summary>
    private static BackupJob ToMonitorJob(VmBackupJob job)
    {
        // A job Id that is not a GUID leaves the default value, and a fresh GUID is used instead,
        // so each call returns a different Id for such a job.
        Guid.TryParse(job.Id, out var guid);
        return new BackupJob
        {
            Id = guid == default ? Guid.NewGuid() : guid,
            Name = job.Name,
            JobType = JobType.Folder,
            SourceFolder = job.VmName,
        };
    }

    private static BackupJob ToFolderJob(VmBackupJob job, string exportPath)
    {
        Guid.TryParse(job.Id, out var guid);
        return new BackupJob
        {
            Id = guid == default ? Guid.NewGuid() : guid,
            Name = job.Name,
            JobType = JobType.Folder,
            SourceFolder = exportPath,
            // Pointing the archive at a deterministic per-VM folder keeps every
            // scheduled run's archive side by side, like a Data folder job does.
            UseCustomBackupPath = true,
            CustomBackupPath = ExportJobFolder(job),
            // without this, every scheduled VM-backup zip piles up forever
            // instead of rotating.
            Retention = new RetentionSettings
            {
                Enabled = true,
                KeepLastFiles = Math.Max(1, job.RetentionCount),
                KeepDays = 0,
                MaxFolderSizeGB = 0,
                DeleteBakAfterZip = false,
            },
            IsVmBackup = true,
            VmName = job.VmName,
            Hypervisor = job.Type.ToString(),
            AllowedUploadDestinations = job.UploadTargets,
        };
    }

    private static string exportRoot(VmBackupJob job) =>
        ExportJobFolder(job);

    /// <summary>The deterministic per-VM folder an archived VM backup job uses
    /// for its archive zips.</summary>
    public static string ExportJobFolder(VmBackupJob job) =>
        Path.Combine(string.IsNullOrWhiteSpace(job.DestinationPath) ? VmEngineShared.DefaultRoot() : job.DestinationPath,
            "BackupYar-" + VmEngineShared.Sanitize(job.VmName));

    private static void CompleteRun(RunHandle? run, bool success, bool cancelled, string message)
    {
        // A backup started without a run tracker has no live row to close.
        if (run is null) return;
        run.Complete(new BackupResult
        {
            Success = success,
            Message = message ?? string.Empty,
            ErrorStage = cancelled ? "CANCELLED" : string.Empty,
        });
    }

    /// <summary>
    /// Reports a VM backup's final outcome through the NotificationManager —
    /// backup notification always, upload notification too once an upload was
    /// attempted. A cancelled run sends nothing.
    /// </summary>
    private async Task NotifyBackupResultAsync(VmBackupJob job, VmBackupResult result, VmOperation op, bool uploadAttempted)
    {
        if (_notificationManager is null) return;
        // Only cancelled failures are suppressed; a cancelled operation that still returned
        // success would be notified.
        if (!result.Success && op.Status == "Cancelled") return;
        try
        {
            var engineResult = new BackupResult
            {
                Success = result.Success,
                StartTime = op.StartTime.ToLocalTime(),
                EndTime = (op.EndTime ?? DateTime.UtcNow).ToLocalTime(),
                FilePath = result.BackupPath ?? string.Empty,
                FileSize = result.Bytes,
                DatabaseName = job.VmName,
                Message = result.Error ?? string.Empty,
                ErrorStage = result.Success ? string.Empty : "VM_BACKUP",
                BackupSuccess = result.Success, CompressionSuccess = true, AfterScriptSuccess = true, BeforeScriptSuccess = true,
                UploadAttempted = uploadAttempted,
                UploadSuccess = uploadAttempted && result.Success,
                UploadMessage = string.Empty,
                IsVmBackup = true,
                Hypervisor = job.Type.ToString(),
            };
            await _notificationManager.SendBackupResultAsync(engineResult);
            if (uploadAttempted)
                await _notificationManager.SendUploadResultAsync(engineResult);
        }
        catch (Exception ex) { AppLogger.Warning("VM backup notification failed: " + ex.Message); }
    }

    /// <summary>
    /// A partial-progress notification, sent right after the export lands.
    /// </summary>
    private async Task NotifyStageAsync(VmBackupJob job, VmBackupResult result, VmOperation op, string stageTitle)
    {
        if (_notificationManager is null) return;
        if (!result.Success && op.Status == "Cancelled") return;
        try
        {
            var engineResult = new BackupResult
            {
                Success = result.Success,
                StartTime = op.StartTime.ToLocalTime(),
                EndTime = (op.EndTime ?? DateTime.UtcNow).ToLocalTime(),
                FilePath = result.BackupPath ?? string.Empty,
                FileSize = result.Bytes,
                DatabaseName = job.VmName,
                Message = result.Error ?? string.Empty,
                ErrorStage = result.Success ? string.Empty : "VM_EXPORT",
                IsVmBackup = true,
                Hypervisor = job.Type.ToString(),
                StageTitle = stageTitle,
            };
            await _notificationManager.SendVmStageAsync(engineResult);
        }
        catch (Exception ex) { AppLogger.Warning("VM stage notification failed: " + ex.Message); }
    }

    /// <summary>
    /// Transparently accepts: a plain VM export folder, a .zip/.7z chain, an
    /// encrypted chain, with any combination.
    /// Returns the temp folder to clean up, null for a plain folder.
    /// </summary>
    private async Task<string?> PrepareRestorePathAsync(VmRestoreRequest request, CancellationToken ct)
    {
        var path = request.BackupPath;
        if (string.IsNullOrWhiteSpace(path)) throw new FileNotFoundException("backup path is empty");
        // A plain folder needs no extraction, so null tells the caller there is nothing to clean
        // up.
        if (Directory.Exists(path)) return null; // already a plain folder
        if (!File.Exists(path))
            throw new FileNotFoundException("backup not found on disk (deleted by retention, archive cleanup, or moved?): " + path);

        var settings = _settingsStore?.Load() ?? new AppSettings();
        // Each call gets its own temp folder with a random suffix, so parallel restores and
        // verifies do not share files.
        var temp = Path.Combine(Path.GetTempPath(), "byy-vm-restore-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);
        try
        {
            ct.ThrowIfCancellationRequested();
            // 1) decrypt the set into the cache (part files / single — any count)
            var archivePath = await DecryptSetToCacheAsync(path, settings, temp);
            // 2) detect extraction format: 7-Zip containers vs ZIP
            var extractRoot = Path.Combine(temp, "vm");
            Directory.CreateDirectory(extractRoot);
            var name = Path.GetFileName(archivePath);
            // The archive password comes from the compression settings and is separate from the
            // encryption password used for decryption.
            var password = string.IsNullOrEmpty(settings.Compression?.Password) ? null : settings.Compression!.Password;
            // Read as: the name ends in .7z, or it is a part file whose set key ends in .7z;
            // everything else is treated as a zip.
            if (name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) || ZipPartHelper.IsPartFile(name) && ZipPartHelper.SetKey(name).EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                SevenZipService.ExtractFolder(archivePath, extractRoot, password);
            else
                ExtractZip(archivePath, extractRoot, password);
            // 3) locate the folder holding the VM export manifest
            request.BackupPath = FindManifestRoot(extractRoot);
            AppLogger.Info("VM archive extracted for restore: " + path + " → " + request.BackupPath);
            return temp;
        }
        catch
        {
            // Any failure, including cancellation, deletes the temp folder before rethrowing, so
            // the caller never has to clean up a half-built extraction.
            CleanupTemp(temp);
            throw;
        }
    }

    /// <summary>
    /// Decrypts an encrypted backup set into a cache folder. Works with any
    /// number of parts and a single archive, plus mixed encrypted/unencrypted sets.
    /// If nothing is encrypted, returns the original path untouched.
    /// </summary>
    private static async Task<string> DecryptSetToCacheAsync(string path, AppSettings settings, string temp)
    {
        var parts = ZipPartHelper.GetParts(path);
        // If no part is encrypted, nothing is copied and the original set is read in place.
        if (!parts.Any(BackupFileCrypto.IsEncrypted)) return path;
        var cache = Path.Combine(temp, "_dec");
        Directory.CreateDirectory(cache);
        foreach (var part in parts)
        {
            // Parts keep their original file names in the cache, so part-set detection still works
            // on the copies.
            var destPath = Path.Combine(cache, Path.GetFileName(part));
            if (BackupFileCrypto.IsEncrypted(part))
            {
                var password = settings.Security?.Password;
                // The password is required only when an encrypted part is actually met; an
                // all-plain set never reads it.
                if (string.IsNullOrEmpty(password)) throw new InvalidOperationException(Loc.T("vm.archive_encrypted_need_password"));
                await BackupFileCrypto.DecryptFileAsync(part, destPath, password);
            }
            else File.Copy(part, destPath, overwrite: true);
        }
        // The first part returned by GetParts is used as the entry point for extraction.
        return Path.Combine(cache, Path.GetFileName(parts[0]));
    }

    private static void ExtractZip(string zipPath, string dest, string? password)
    {
        var parts = ZipPartHelper.GetParts(zipPath);
        var source = zipPath;
        if (parts.Count > 1 || ZipPartHelper.IsPartFile(Path.GetFileName(zipPath)))
        {
            // DotNetZip reads contiguous splits; join only when necessary
            source = Path.Combine(Path.GetDirectoryName(dest) ?? ".", "joined-" + Path.GetFileName(ZipPartHelper.SetKey(Path.GetFileName(zipPath))));
            ZipPartHelper.Join(parts[0], source);
        }
        using var zip = ZipFile.Read(source);
        // An empty password is not set on the archive, so unprotected entries extract normally.
        if (!string.IsNullOrEmpty(password)) zip.Password = password!;
        // Existing files are overwritten without prompting, so re-extracting into the same folder
        // does not fail.
        zip.ExtractAll(dest, ExtractExistingFileAction.OverwriteSilently);
    }

    /// <summary>Finds the extraction root holding the VM export manifest.</summary>
    private static string FindManifestRoot(string root)
    {
        // The extraction root is checked first; otherwise the first subfolder found that holds the
        // manifest file is used, in enumeration order.
        if (File.Exists(Path.Combine(root, "backupyar-manifest.json"))) return root;
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
            if (File.Exists(Path.Combine(dir, "backupyar-manifest.json"))) return dir;
        // no manifest (very old export?) — accept if it holds disk/config-like files
        if (Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
            .Any(f =>
            {
                var ext = Path.GetExtension(f);
                return ext.Equals(".vhdx", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".avhdx", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".vhd", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".vmdk", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".vmcx", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".vmrs", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".ovf", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".ova", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".vmx", StringComparison.OrdinalIgnoreCase);
            }))
            return root;
        // An archive with neither a manifest nor a recognised VM file is rejected;
        // PrepareRestorePathAsync then deletes the temp folder.
        throw new FileNotFoundException("backup manifest not found inside archive");
    }

    private static void CleanupTemp(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Delete errors, such as files still locked, are swallowed, so cleanup never hides the
        // real outcome of the operation.
        try { Directory.Delete(path, recursive: true); } catch { }
    }
}
