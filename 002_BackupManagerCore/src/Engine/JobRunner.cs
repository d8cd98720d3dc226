/*
 * Runs one backup job through a fixed series of gates before handing it to BackupEngine. It logs
 * an update notice without blocking the run. It rejects the run if the license forbids backups, if
 * the plan forbids this job or the job count, if the run counter refuses, or if another process
 * already holds the job's lock. Each rejection returns a failed BackupResult with an ErrorStage
 * code. A permitted run goes through RunWithRetryAsync, which repeats failed attempts after a
 * short wait, and the cross-process lock is released whatever the outcome.
 */
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Core.Transfer;

namespace BackupManager.Core.Engine;

public class JobRunner
{
    private readonly BackupEngine _backupEngine;
    private readonly LicenseService _licenseService;
    private readonly UpdateGate _updateGate;
    private readonly IJobStore _jobStore;
    private const int RetryDelaySeconds = 5;

    public JobRunner(BackupEngine backupEngine, LicenseService licenseService, UpdateGate updateGate, IJobStore jobStore)
    {
        _backupEngine = backupEngine;
        _licenseService = licenseService;
        _updateGate = updateGate;
        _jobStore = jobStore;
    }

    public async Task<BackupResult> RunAsync(BackupJob job, UploadSession? session = null)
    {
        Console.WriteLine("JobRunner Started : " + job.Name);

        var updateBlock = _updateGate.GetBlock();
        if (updateBlock is not null)
            Console.WriteLine($"JobRunner: update is recommended/required ({updateBlock.InstalledVersion} < {updateBlock.RequiredVersion}) — backup continues");

        var licenseStatus = _licenseService.GetStatus();
        if (!licenseStatus.CanBackup)
        {
            Console.WriteLine($"JobRunner blocked: license is {licenseStatus.Status}");
            return new BackupResult
            {
                Success = false,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Message = licenseStatus.Status == LicenseStatus.Expired
                    ? Localization.Loc.T("engine.license_expired")
                    : Localization.Loc.T("engine.license_invalid") + licenseStatus.Message,
                ErrorStage = "LICENSE_INVALID"
            };
        }
        // A license that is not valid but still in its grace period still allows backups; this
        // flag lets the result carry the grace message afterwards.
        var licenseGraceUsed = !licenseStatus.IsValid && licenseStatus.InGrace;

        // Enforce plan limits: per-job restrictions and job count.
        if (licenseStatus.License is { } planLicense)
        {
            string? planError = null;
            bool planOk = LicenseEnforcement.CanRunJob(planLicense, job, out planError);
            if (planOk)
            {
                // The job count check needs the full stored job list, so the store is read only
                // after the per-job check has passed.
                var allJobs = await _jobStore.GetAllAsync();
                planOk = LicenseEnforcement.IsJobWithinCount(planLicense, allJobs, job.Id, out planError);
            }
            if (!planOk)
            {
                Console.WriteLine("JobRunner blocked by license plan: " + planError);
                return new BackupResult
                {
                    Success = false,
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now,
                    Message = planError ?? Localization.Loc.T("engine.license_limit_blocked"),
                    ErrorStage = "LICENSE_LIMIT"
                };
            }
        }

        // The run counter is consulted only for a fully valid license, so runs during the grace
        // period skip this limit.
        if (licenseStatus.IsValid
            && licenseStatus.License is not null
            && !JobRunCounter.CanRunNow(licenseStatus.License, out var blockReason))
        {
            Console.WriteLine("JobRunner blocked by license: " + blockReason);
            return new BackupResult
            {
                Success = false,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Message = blockReason ?? Localization.Loc.T("engine.license_limit_blocked"),
                ErrorStage = "LICENSE_LIMIT"
            };
        }

        // Prevent the same job from running concurrently across processes.
        if (!CrossProcessJobLock.TryAcquire(job.Id, job.Name, out var releaseLock))
        {
            Console.WriteLine("JobRunner blocked: '" + job.Name + "' is already running in another process");
            return new BackupResult
            {
                Success = false,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Message = Localization.Loc.F("engine.job_already_running", job.Name),
                ErrorStage = "ALREADY_RUNNING"
            };
        }

        // The lock is taken only after all license checks, so a rejected run never holds it. The
        // finally block releases it even if the engine throws.
        try
        {
            var result = await RunWithRetryAsync(job, session);
            if (licenseGraceUsed)
            {
                result.LicenseGraceUsed = true;
                result.LicenseGraceMessage = licenseStatus.Message;
            }
            Console.WriteLine(result.Success ? "Backup Successful" : "Backup Failed");
            // Only successful runs under an attached license count toward the run counter that
            // CanRunNow checks.
            if (result.Success && licenseStatus.CanBackup && licenseStatus.License is not null)
                JobRunCounter.RecordRun();
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return new BackupResult
            {
                Success = false,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Message = ex.Message,
                Exception = ex,
                ErrorStage = "JOB_RUNNER"
            };
        }
        finally
        {
            releaseLock?.Invoke();
        }
    }

    /// <summary>
    /// Runs the backup, retrying on failure up to the job's
    /// EffectiveRetryAttempts. Cancellation and license problems are
    /// never retried since they cannot succeed on their own.
    /// </summary>
    private async Task<BackupResult> RunWithRetryAsync(BackupJob job, UploadSession? session)
    {
        // With EffectiveRetryAttempts of 3, the sequence is run, fail, wait, run, fail, wait, run,
        // fail, and the third result is returned. A value of 1 or less means a single run with no
        // retry.
        var maxAttempts = job.EffectiveRetryAttempts;
        var attempt = 1;
        while (true)
        {
            var result = await _backupEngine.RunAsync(job, session);
            if (result.Success) return result;
            if (attempt >= maxAttempts) return result;
            if (IsNonRetryable(result) || session?.IsCancelled == true) return result;
            Logging.AppLogger.Warning($"Job '{job.Name}' failed (attempt {attempt}/{maxAttempts}): {result.Message}. Retrying…");
            Console.WriteLine($"JobRunner retry {attempt}/{maxAttempts} for '{job.Name}'");
            // Waits 50 steps of 100 ms, about 5 seconds, and checks for cancellation at each step.
            // A cancelled session therefore stops within roughly 100 ms and returns the last
            // failed result.
            for (int waited = 0; waited < RetryDelaySeconds * 10; waited++)
            {
                if (session?.IsCancelled == true) return result;
                await Task.Delay(100);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Cancellation, license rejections and an already-running lock cannot clear up by retrying, so
    /// these results end the loop at once.
    /// </summary>
    private static bool IsNonRetryable(BackupResult result) =>
        result.Cancelled ||
        result.ErrorStage == "LICENSE_INVALID" ||
        result.ErrorStage == "LICENSE_LIMIT" ||
        result.ErrorStage == "ALREADY_RUNNING" ||
        result.ErrorStage == "CANCELLED";
}
