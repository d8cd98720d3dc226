/*
 * Runs backups from two background loops that share one cancellation source: a job loop every 10
 * seconds and a status loop every 15 seconds. The job loop refreshes the mandatory-update policy
 * and checks the licence. It then collects enabled, non-manual jobs whose NextRun has passed and
 * hands them to RunJobAsync, which limits parallel runs with a semaphore and writes the new
 * LastRun and NextRun back to the job store. The status loop syncs server time, checks in with the
 * panel (dispatching returned commands and checking for newer versions) and refreshes notification
 * settings. Each periodic task keeps its own timer and failure counter and uses RetryDelay backoff
 * until it succeeds.
 */
using System.Collections.Concurrent;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Core.History;
using BackupManager.Core.Logging;
using BackupManager.Core.Notifications;
using System.Reflection;

namespace BackupManager.Core.Engine
{
    /// <summary>
    /// State kept between ticks is only timing, failure counts and markers that stop log and
    /// notification messages from repeating; job data always comes from the job store.
    /// </summary>
    public class Scheduler
    {

        private readonly JobRunner _runner;
        private readonly IJobStore _jobStore;
        private readonly AppSettings _appSettings;
        private readonly PanelApiClient _panelApiClient;
        private readonly LicenseService _licenseService;
        private readonly HistoryStore _historyStore;
        private readonly UpdateNoticeStore _updateNoticeStore;
        private readonly UpdateGate _updateGate;
        private readonly NotificationManager _notificationManager;
        private readonly NotificationConfigService _notificationConfigService;
        private readonly RemoteCommandDispatcher _remoteCommands;

        /// <summary>
        /// Created in Start and null until then, which is why Stop uses a null-conditional call.
        /// </summary>
        private CancellationTokenSource _cts;
        private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan UpdateBlockNotifyInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Applied only when a job has RetryOnFailure set, and only if it falls earlier than the
        /// job's regular schedule.
        /// </summary>
        private static readonly TimeSpan FailureRetryDelay = TimeSpan.FromMinutes(5);
        // Retries use exponential backoff with jitter so a synchronised panel
        // outage does not make every agent retry on the same clock edge.
        private DateTime _lastNotificationConfigUtc = DateTime.MinValue;
        /// <summary>
        /// Chooses between the 60-minute refresh period and backoff; the MinValue timestamp makes
        /// the first refresh run immediately whatever this holds.
        /// </summary>
        private bool _notificationConfigOk;
        private DateTime _lastPanelCheckInUtc = DateTime.MinValue;
        /// <summary>
        /// Forces the first sync regardless of the stopwatch, which has not been started before
        /// that sync.
        /// </summary>
        private bool _timeSyncedOnce;
        private readonly System.Diagnostics.Stopwatch _timeSyncClock = new();
        /// <summary>
        /// Keeps the licence warning from repeating on every 10-second pass; cleared once backups
        /// are allowed, so a later block is logged again.
        /// </summary>
        private bool _licenseBlockLogged;
        /// <summary>
        /// Forces the first policy check, since the stopwatch reads zero until it is restarted.
        /// </summary>
        private bool _updateCheckedOnce;
        private bool _updateCheckSucceeded;
        /// <summary>
        /// Consecutive failures, capped at 8 by the updater; RetryDelay only tells counts up to 4
        /// apart.
        /// </summary>
        private int _updateCheckFailures;
        private readonly System.Diagnostics.Stopwatch _updateCheckClock = new();
        private int _timeSyncFailures;
        private DateTime _lastUpdateBlockNotifyUtc = DateTime.MinValue;
        private int _notificationFailures;
        /// <summary>
        /// RequiredVersion last warned about; null while no update block is in force.
        /// </summary>
        private string? _updateBlockLoggedVersion;
        /// <summary>
        /// Version last raised through UpdateAvailable, compared case-insensitively.
        /// </summary>
        private string? _lastNotifiedVersion;

        // Raised whenever the panel reports a newer agent version, for the
        // interactive host to surface. Firing is deduplicated per version.
        public event Action<LatestVersionResult>? UpdateAvailable;

        public Scheduler(
            JobRunner runner,
            IJobStore jobStore,
            AppSettings appSettings,
            PanelApiClient panelApiClient,
            LicenseService licenseService,
            HistoryStore historyStore,
            UpdateNoticeStore updateNoticeStore,
            UpdateGate updateGate,
            NotificationManager notificationManager,
            NotificationConfigService notificationConfigService,
            RemoteCommandDispatcher remoteCommands
        )
        {

            _runner = runner;
            _jobStore = jobStore;
            _appSettings = appSettings;
            _panelApiClient = panelApiClient;
            _licenseService = licenseService;
            _historyStore = historyStore;
            _updateNoticeStore = updateNoticeStore;
            _updateGate = updateGate;
            _notificationManager = notificationManager;
            _notificationConfigService = notificationConfigService;
            _remoteCommands = remoteCommands;
        }

        public void Start()
        {

            Console.WriteLine(
                "================================="
            );

            Console.WriteLine(
                "Scheduler Started"
            );

            Console.WriteLine(
                "================================="
            );


            // A fresh source per Start; both loops below observe its token.
            _cts =
                new CancellationTokenSource();

            // Fire-and-forget: the catch-up summary is logged before the first job pass, so it
            // appears ahead of the runs it describes.
            Task.Run(
                async () =>
                {
                    await LogMissedJobsAsync();
                    await LoopAsync(
                        _cts.Token
                    );
                }
            );

            // Server-time sync runs outside the job loop so a failed or slow
            // panel probe never delays a scheduled backup.
            Task.Run(
                () =>
                    StatusLoopAsync(
                        _cts.Token
                    )
            );
        }

        private async Task LogMissedJobsAsync()
        {
            try
            {
                var jobs = await _jobStore.GetAllAsync();
                var now = DateTime.Now;
                // Uses the same due test as the job loop but only logs; the jobs themselves run in
                // the loop's first pass. Jobs with a null NextRun are left out here, although the
                // loop runs them.
                var missed = jobs
                    .Where(j => j.Enabled && j.ScheduleType != ScheduleType.Manual && j.NextRun.HasValue && j.NextRun.Value <= now)
                    .ToList();
                if (missed.Count == 0)
                    return;

                var names = string.Join(", ", missed.Select(j => $"'{j.Name}'@{j.NextRun:yyyy-MM-dd HH:mm}"));
                AppLogger.Info($"Catch-up: {missed.Count} job(s) past NextRun will run now: {names}");
            }
            catch
            {
                // best effort only
            }
        }

        private async Task StatusLoopAsync(
            CancellationToken token
        )
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Each helper decides for itself whether it is due, so most ticks do nothing;
                    // an exception in an earlier helper skips the later ones until the next tick.
                    await SyncServerTimeIfDueAsync();
                    await CheckInWithPanelIfDueAsync();
                    await RefreshNotificationConfigIfDueAsync();
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("Scheduler status loop failed: " + ex.Message);
                }

                try
                {
                    // Cancellation during the wait ends the loop; otherwise the token is only
                    // checked in the while condition.
                    await Task.Delay(
                        TimeSpan.FromSeconds(15),
                        token
                    );
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            Console.WriteLine(
                "Scheduler Status Loop Stopped"
            );
        }

        private async Task LoopAsync(

            CancellationToken token

        )
        {
            // Read once when the loop starts, so a changed MaxConcurrentJobs applies only when
            // LoopAsync starts again; zero or negative values become 1.
            int maxParallel = Math.Max(1, _appSettings.MaxConcurrentJobs);

            using SemaphoreSlim concurrencyLimiter = new(maxParallel, maxParallel);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    List<BackupJob> dueJobs = new();

                    // The update policy is refreshed on every pass, before the licence check and
                    // even while the licence blocks backups.
                    await CheckUpdatePolicyIfDueAsync();
                    var updateBlock = _updateGate.GetBlock();
                    LogUpdateBlockOnce(updateBlock);

                    var licenseStatus =
                        _licenseService.GetStatus();

                    bool canRunScheduledBackups =
                        licenseStatus.CanBackup;

                    // Logs only on the first blocked pass; the flag suppresses the rest until the
                    // licence allows backups again.
                    if (!canRunScheduledBackups && !_licenseBlockLogged)
                    {
                        _licenseBlockLogged = true;
                        AppLogger.Warning(
                            Localization.Loc.T("scheduler.license_invalid") + " Status=" + licenseStatus.Status +
                            (string.IsNullOrWhiteSpace(licenseStatus.Message) ? "" : " | " + licenseStatus.Message)
                        );
                    }
                    else if (canRunScheduledBackups)
                    {
                        _licenseBlockLogged = false;
                    }

                    // A blocked licence yields an empty list, so no jobs are collected and the
                    // update notification below is skipped too.
                    var jobs =
                        canRunScheduledBackups
                        ? await _jobStore.GetAllAsync()
                        : new List<BackupJob>();

                    foreach (var job in jobs)
                    {

                        Console.WriteLine(
                            "---------------------------------"
                        );

                        Console.WriteLine(
                            "Checking : "
                            + job.Name
                        );

                        if (!job.Enabled)
                            continue;


                        if (
                            job.ScheduleType ==
                            ScheduleType.Manual
                        )
                            continue;

                        if (
                            job.NextRun == null
                        )
                        {
                            // A job with no NextRun is stamped with now and saved, so the
                            // comparison just below does not find it in the future and it runs in
                            // this same pass.
                            job.NextRun =
                                DateTime.Now;

                            await _jobStore.UpdateAsync(
                                job
                            );
                        }

                        if (
                            DateTime.Now <
                            job.NextRun.Value
                        )
                            continue;

                        // It is past NextRun: log only noticeable catch-ups (>1 min late),
                        // e.g. the service was stopped or disabled for a while.
                        if (job.NextRun.HasValue && (DateTime.Now - job.NextRun.Value).TotalMinutes >= 1)
                        {
                            AppLogger.Info($"Catch-up: '{job.Name}' NextRun was {job.NextRun:yyyy-MM-dd HH:mm}; running now");
                        }

                        dueJobs.Add(job);
                    }

                    // The update-required notice is only considered when something is due, and
                    // NotifyUpdateRequiredIfDueAsync throttles it further.
                    if (updateBlock != null && dueJobs.Count > 0)
                    {
                        await NotifyUpdateRequiredIfDueAsync(updateBlock, dueJobs);
                    }

                    // Waits for the whole batch, so the next poll starts only after every due job
                    // has finished and this loop never collects a job that is still running.
                    // Example: 5 jobs due with a limit of 2 means 2 run at once and 3 wait on the
                    // semaphore.
                    await Task.WhenAll(
                        dueJobs.Select(
                            job => RunJobAsync(
                                job,
                                concurrencyLimiter,
                                token
                            )
                        )
                    );
                }
                catch (Exception ex)
                {
                    // Exceptions from any RunJobAsync surface here through WhenAll; they are
                    // logged and the loop carries on after the usual 10-second wait.
                    Console.WriteLine(ex);

                    AppLogger.Error(
                        "Scheduler Error",
                        ex
                    );
                }

                try
                {
                    await Task.Delay(
                        TimeSpan.FromSeconds(10),
                        token
                    );
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            Console.WriteLine(
                "Scheduler Stopped"
            );
        }

        private async Task RunJobAsync(
            BackupJob job,
            SemaphoreSlim concurrencyLimiter,
            CancellationToken token
        )
        {
            // If the token is cancelled during this wait the exception is thrown before the try,
            // so Release is never called for a slot that was not taken.
            await concurrencyLimiter.WaitAsync(token);
            try
            {
                Console.WriteLine(
                    "Running : "
                    + job.Name
                );

                AppLog.Info("service.scheduler.job_due", new object?[] { job.Name }, (job.Id, job.ScheduleType.ToString()));

                var result = await _runner.RunAsync(job, null);

                // Set for every outcome except ALREADY_RUNNING, which returns before anything is
                // saved.
                job.LastRun = DateTime.Now;

                if (result.Success)
                {
                    job.NextRun = ScheduleCalculator.CalculateNextRun(job);
                }
                else
                {
                    if (result.ErrorStage == "ALREADY_RUNNING")
                    {
                        // Another process is executing this job (a manual
                        // start while the service is already running). The
                        // winner updates the job's schedule itself; rewinding
                        // LastRun here would misreport a run that succeeded.
                        AppLogger.Info(
                            "Job '" + job.Name + "' is already running in another process; schedule untouched"
                        );
                        // Returning still passes through the finally block, so the semaphore slot
                        // is released.
                        return;
                    }

                    if (result.ErrorStage == "CANCELLED")
                    {
                        // A cancelled run is rescheduled like a successful one, to the next
                        // regular slot, with no retry.
                        job.NextRun = ScheduleCalculator.CalculateNextRun(job);

                        AppLogger.Info(
                            $"Job '{job.Name}' was cancelled by the user, next run at {job.NextRun:yyyy/MM/dd HH:mm:ss}"
                        );
                    }
                    else
                    {
                        // Example: a daily 02:00 job fails at 02:10 with RetryOnFailure set, so
                        // scheduledRun is 02:00 the next day and retryRun is 02:15, and 02:15 is
                        // chosen. Without RetryOnFailure both values are scheduledRun.
                        var scheduledRun = ScheduleCalculator.CalculateNextRun(job);
                        var retryRun = job.RetryOnFailure
                            ? DateTime.Now.Add(FailureRetryDelay)
                            : scheduledRun;

                        job.NextRun = scheduledRun < retryRun ? scheduledRun : retryRun;

                        // When the result carries no exception, its message is wrapped in one so
                        // the error log always has an exception.
                        AppLogger.Error(
                            $"Job '{job.Name}' failed, next retry at {job.NextRun:HH:mm:ss}",
                            result.Exception ?? new Exception(result.Message)
                        );
                    }
                }

                // Reloads the stored job and copies only LastRun and NextRun onto it, so edits
                // saved while the job ran are not overwritten by the in-memory copy; if the job
                // was deleted meanwhile, nothing is written.
                var latestJobs = await _jobStore.GetAllAsync();

                var dbJob = latestJobs
                    .FirstOrDefault(j => j.Id == job.Id);

                if (dbJob == null)
                    return;

                dbJob.LastRun =
                    job.LastRun;

                dbJob.NextRun =
                    job.NextRun;

                await _jobStore.UpdateAsync(
                    dbJob
                );
            }
            finally
            {
                concurrencyLimiter.Release();
            }
        }

        public void Stop()
        {
            // Cancels both loops and any pending semaphore waits; the token is not passed to
            // _runner.RunAsync, so a job already running continues.
            _cts?.Cancel();
        }


        // Retry delay grows with consecutive failures instead of retrying
        // every 15s. Capped at ~10 minutes.
        private static TimeSpan RetryDelay(int failures)
        {
            // Example: 0 failures gives 1 minute, or 48 to 72 seconds after jitter; 4 or more
            // failures give 2^4 = 16 minutes, capped to 10, so 480 to 720 seconds. The 30-second
            // floor applies after jitter.
            double minutes = Math.Min(10, Math.Pow(2, Math.Min(failures, 4)));
            double jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
            return TimeSpan.FromSeconds(Math.Max(30, minutes * 60 * jitter));
        }

        private async Task CheckUpdatePolicyIfDueAsync()
        {
            // RetryDelay draws new jitter on every call, so the failure threshold shifts slightly
            // from one poll to the next.
            TimeSpan interval = _updateCheckSucceeded ? UpdateCheckInterval : RetryDelay(_updateCheckFailures);
            if (_updateCheckedOnce && _updateCheckClock.Elapsed < interval)
            {
                return;
            }

            _updateCheckedOnce = true;
            // Restarted before the await, so a slow refresh counts toward the next interval.
            _updateCheckClock.Restart();
            _updateCheckSucceeded = await _updateGate.RefreshAsync();
            if (_updateCheckSucceeded)
            {
                _updateCheckFailures = 0;
            }
            else if (_updateCheckFailures < 8)
            {
                _updateCheckFailures++;
            }
        }

        private void LogUpdateBlockOnce(UpdateBlockInfo? block)
        {
            if (block == null)
            {
                // Clearing the marker means a block that comes back later, even for the same
                // version, is warned about again.
                _updateBlockLoggedVersion = null;
                return;
            }

            if (string.Equals(_updateBlockLoggedVersion, block.RequiredVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _updateBlockLoggedVersion = block.RequiredVersion;
            AppLogger.Warning(
                Localization.Loc.F("scheduler.update_mandatory", block.InstalledVersion, block.RequiredVersion)
            );
        }

        private async Task NotifyUpdateRequiredIfDueAsync(UpdateBlockInfo block, List<BackupJob> skippedJobs)
        {
            // The MinValue start lets the first notice go out immediately; after that at most one
            // is sent every 6 hours, however many passes find due jobs.
            if (DateTime.UtcNow - _lastUpdateBlockNotifyUtc < UpdateBlockNotifyInterval)
            {
                return;
            }

            _lastUpdateBlockNotifyUtc = DateTime.UtcNow;
            var jobNames = skippedJobs.Select(job => job.Name).ToList();
            await _notificationManager.SendUpdateRequiredAsync(block, jobNames);
        }

        private async Task SyncServerTimeIfDueAsync()
        {
            // Syncs every 30 minutes while the panel has supplied a server-time hint within the
            // last 20 minutes, every 10 minutes once LicenseTimeGuard has server time, and
            // otherwise at the backoff delay.
            TimeSpan interval = _panelApiClient.LastServerTimeHintUtc is { } hint
                && DateTime.UtcNow - hint < TimeSpan.FromMinutes(20)
                    ? TimeSpan.FromMinutes(30)
                    : LicenseTimeGuard.HasServerTime ? TimeSpan.FromMinutes(10) : RetryDelay(_timeSyncFailures);
            if (_timeSyncedOnce && _timeSyncClock.Elapsed < interval)
            {
                return;
            }

            // The first call always syncs, because the stopwatch has not run yet.
            _timeSyncedOnce = true;
            _timeSyncClock.Restart();
            if (await _panelApiClient.SyncServerTimeAsync())
            {
                _timeSyncFailures = 0;
            }
            else if (_timeSyncFailures < 8)
            {
                _timeSyncFailures++;
            }
        }

        private async Task RefreshNotificationConfigIfDueAsync()
        {
            var interval = _notificationConfigOk ? TimeSpan.FromMinutes(60) : RetryDelay(_notificationFailures);
            // The MinValue start makes the first call refresh immediately.
            if (DateTime.UtcNow - _lastNotificationConfigUtc < interval)
            {
                return;
            }

            _lastNotificationConfigUtc = DateTime.UtcNow;
            _notificationConfigOk = await _notificationConfigService.RefreshAsync();
            if (_notificationConfigOk)
            {
                _notificationFailures = 0;
            }
            else if (_notificationFailures < 8)
            {
                _notificationFailures++;
            }
        }

        private async Task CheckInWithPanelIfDueAsync()
        {
            if (!_appSettings.PanelApi.Enabled)
                return;

            // The interval is at least 1 minute. The timestamp is set before the call, so a failed
            // check-in waits the full interval, with no backoff.
            var interval = TimeSpan.FromMinutes(Math.Max(1, _appSettings.PanelApi.CheckInIntervalMinutes));
            if (DateTime.UtcNow - _lastPanelCheckInUtc < interval)
                return;

            _lastPanelCheckInUtc = DateTime.UtcNow;
            var checkIn = await _panelApiClient.CheckInWithResultAsync(_appSettings.PanelApi, _licenseService, _historyStore, forceStatus: true);
            if (checkIn.Commands.Count > 0)
            {
                // Commands are dispatched before the version check, in the same status tick.
                await _remoteCommands.DispatchAsync(checkIn.Commands);
            }

            // The newer-version check therefore runs only at the check-in cadence and only when
            // the panel API is enabled.
            await WarnIfUpdateAvailableAsync();
        }

        private async Task WarnIfUpdateAvailableAsync()
        {
            LatestVersionResult? latest =
                await _panelApiClient.GetLatestVersionAsync(
                    _appSettings.PanelApi
                );

            if (latest == null)
                return;


            // The running version comes from the entry assembly; with no entry assembly or
            // version, the check ends quietly.
            var currentVersion = Assembly.GetEntryAssembly()
                ?.GetName()
                .Version;

            if (currentVersion == null)
                return;

            // An unparsable version string from the panel ends the check without a warning.
            if (!Version.TryParse(
                latest.Version,
                out var newVersion))
            {
                return;
            }

            // The warning is logged on every check-in while a newer version is outstanding; only
            // the event and the stored notice have their own rules.
            if (newVersion > currentVersion)
            {
                AppLogger.Warning(
                    Localization.Loc.F("scheduler.new_version", latest.Version, currentVersion) +
                    (string.IsNullOrWhiteSpace(latest.DownloadUrl)
                        ? ""
                        : Localization.Loc.F("scheduler.download", latest.DownloadUrl))
                );

                // Raise the update alert once per version, then persist the
                // latest version details.
                if (!string.Equals(_lastNotifiedVersion, latest.Version, StringComparison.OrdinalIgnoreCase))
                {
                    _lastNotifiedVersion = latest.Version;
                    UpdateAvailable?.Invoke(
                        latest
                    );
                }

                // Saved on every check that finds a newer version, not only the first time for
                // that version.
                _updateNoticeStore.SaveLatest(
                    latest
                );
            }
        }
    }
}
