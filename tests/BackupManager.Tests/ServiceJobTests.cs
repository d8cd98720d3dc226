/*
 * Builds the service's dependency graph for tests and checks scheduled and manual runs, refusals,
 * the settings file and the initial admin handover. ServicesAsync, SavedJob and SourceWithFiles
 * are also used by IpcTests and ReportingTests. Tests that save jobs reset the shared data folder
 * first because JobStore and BackupLog are used through static members, while each graph gets its
 * own temporary folder for settings.
 */
using System.Security.Cryptography;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Models;
using BackupManager.Core.Services;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.DependencyInjection;
using BackupManager.Service;
using BackupManager.Service.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests;

public class ServiceJobTests
{
    /// <summary>The service graph as Program.cs joins it, over a temporary data folder.</summary>
    internal static async Task<ServiceProvider> ServicesAsync(AppSettings? settings = null)
    {
        var data = TestEnvironment.TempFolder();
        // Settings are written before the graph is built, so the services start from them.
        if (settings is not null)
            await new JsonSettingsRepository(Path.Combine(data, "settings.json")).SaveAsync(settings, CancellationToken.None);
        var services = new ServiceCollection().AddLogging();
        services.AddBackupManager(data, "1.0.0");
        // These three are registered on top of AddBackupManager.
        services.AddSingleton<RunningOperations>();
        services.AddSingleton<IBackupManagerService, BackupManagerService>();
        services.AddSingleton<SchedulerWorker>();
        return services.BuildServiceProvider();
    }

    internal static BackupJob SavedJob(string source, bool mirror = false, bool dueNow = true)
    {
        var job = new BackupJob
        {
            Name = "Docs", Source = source, Destination = TestEnvironment.TempFolder(), Mirror = mirror,
            ScheduleEnabled = dueNow, ScheduleDays = [DateTime.Now.DayOfWeek], ScheduleTime = TimeSpan.Zero
        };
        JobStore.Save([job]);
        return job;
    }

    internal static string SourceWithFiles(int count = 2)
    {
        var source = TestEnvironment.TempFolder();
        for (var i = 0; i < count; i++)
            File.WriteAllText(Path.Combine(source, $"f{i:D4}.txt"), new string('x', 2000));
        return source;
    }

    /// <summary>
    /// A 100 ms tick, so the scheduler tests see several ticks within their half-second waits.
    /// </summary>
    private static readonly AppSettings FastTicks = AppSettings.Default with
    {
        Scheduler = SchedulerSettings.Default with { TickInterval = TimeSpan.FromMilliseconds(100) }
    };

    [Fact]
    public async Task A_due_job_runs_once_a_day_with_the_apps_log_lines_even_when_its_saved_last_run_is_set_back()
    {
        TestEnvironment.ResetData();
        var job = SavedJob(SourceWithFiles(), mirror: true);
        await using var services = await ServicesAsync(FastTicks);
        var history = services.GetRequiredService<IHistoryStore>();
        var worker = services.GetRequiredService<SchedulerWorker>();

        await worker.StartAsync(CancellationToken.None);
        // Waits until the first run is recorded and no operation is still running.
        await TestEnvironment.WaitUntil(() => history.GetLatest().Count == 1 && services.GetRequiredService<RunningOperations>().Count == 0);
        var saved = Assert.Single(JobStore.Load());
        Assert.NotNull(saved.LastRun);
        // The desktop app writes back the list it read before the run.
        saved.LastRun = null;
        // Saving LastRun as null must not make the job due again: after another 500 ms, history
        // must still hold one run.
        JobStore.Save([saved]);
        await Task.Delay(500);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(JobStatus.Success, Assert.Single(history.GetLatest()).Status);
        Assert.True(File.Exists(Path.Combine(job.Destination, "f0001.txt")));
        // Drops the first 22 characters of each non-empty line before comparing the rest.
        var lines = File.ReadAllLines(BackupLog.FilePath).Where(l => l.Length > 0).Select(l => l[22..]).ToList();
        // The first line names the job, its source and destination and the mirror mode, and the
        // last gives robocopy's exit code.
        Assert.Equal($"=== Docs (planifiée) : {job.Source} -> {job.Destination} (miroir) ===", lines[0]);
        Assert.Equal("--- Terminé : Docs (code robocopy 1) ---", lines[^1]);
    }

    [Fact]
    public async Task A_paused_scheduler_runs_nothing()
    {
        TestEnvironment.ResetData();
        SavedJob(SourceWithFiles());
        await using var services = await ServicesAsync(FastTicks with { Scheduler = FastTicks.Scheduler with { Paused = true } });
        var worker = services.GetRequiredService<SchedulerWorker>();

        await worker.StartAsync(CancellationToken.None);
        await Task.Delay(500);
        await worker.StopAsync(CancellationToken.None);

        Assert.Empty(services.GetRequiredService<IHistoryStore>().GetLatest());
        // The log file may be absent or empty, but nothing may have been written to it.
        Assert.False(File.Exists(BackupLog.FilePath) && File.ReadAllText(BackupLog.FilePath).Length > 0);
    }

    [Fact]
    public async Task A_job_whose_source_is_missing_ends_in_error_with_its_code()
    {
        TestEnvironment.ResetData();
        var job = SavedJob(Path.Combine(TestEnvironment.TempFolder(), "missing"));
        await using var services = await ServicesAsync();
        var history = services.GetRequiredService<IHistoryStore>();

        Assert.True(services.GetRequiredService<IBackupManagerService>().StartJob(job.Id, scheduled: false).Started);
        await TestEnvironment.WaitUntil(() => history.GetLatest().Count == 1);

        // Robocopy's code 16 for the missing source must appear both in the status and in the
        // closing log line.
        Assert.Equal(JobStatus.Error(16), history.GetLatest()[0].Status);
        Assert.Contains("--- Terminé : Docs (code robocopy 16) ---", File.ReadAllText(BackupLog.FilePath));
    }

    [Fact]
    public async Task A_second_run_of_a_running_job_or_an_unknown_job_is_refused()
    {
        TestEnvironment.ResetData();
        var job = SavedJob(SourceWithFiles(3000));
        await using var services = await ServicesAsync();
        var service = services.GetRequiredService<IBackupManagerService>();

        Assert.True(service.StartJob(job.Id, scheduled: false).Started);
        var second = service.StartJob(job.Id, scheduled: false);
        Assert.False(second.Started);
        Assert.NotNull(second.Refusal);
        // An unknown job id is refused as well.
        Assert.False(service.StartJob(Guid.NewGuid(), scheduled: false).Started);
        // Waits for the first run to finish before the graph is disposed.
        await TestEnvironment.WaitUntil(() => services.GetRequiredService<IHistoryStore>().GetLatest().Count == 1);
    }

    [Fact]
    public async Task Settings_round_trip_and_keep_unwritten_sections_at_their_defaults()
    {
        var file = Path.Combine(TestEnvironment.TempFolder(), "settings.json");
        // Only the Scheduler section is present in the file.
        File.WriteAllText(file, """{ "Scheduler": { "Paused": true, "TickInterval": "00:01:00" } }""");
        var repository = new JsonSettingsRepository(file);

        var settings = await repository.GetAsync(CancellationToken.None);
        Assert.True(settings.Scheduler.Paused);
        Assert.Equal(TimeSpan.FromMinutes(1), settings.Scheduler.TickInterval);
        // Values missing from the file fall back to their defaults: MaxConcurrentJobs 1 and the
        // default Reporting section.
        Assert.Equal(1, settings.Scheduler.MaxConcurrentJobs);
        Assert.Equal(ReportingSettings.Default, settings.Reporting);

        var changed = settings with { Reporting = settings.Reporting with { AllowHubJobManagement = true } };
        await repository.SaveAsync(changed, CancellationToken.None);
        Assert.True((await repository.GetAsync(CancellationToken.None)).Reporting.AllowHubJobManagement);
    }

    [Fact]
    public async Task A_pending_admin_handover_sets_the_hash_and_salt_and_is_consumed()
    {
        var paths = new TempPaths();
        paths.EnsureCreated();
        var pending = Path.Combine(paths.StateDirectory, "admin.recovery.pending");
        // The trailing newline must not become part of the password, since the expected hash below
        // is computed without it.
        File.WriteAllText(pending, "Initial-Code-42\n");
        var settings = new JsonSettingsRepository(Path.Combine(paths.DataDirectory, "settings.json"));
        var secrets = new FileSecretStore(Path.Combine(paths.StateDirectory, "secrets.json"));

        await InitialAdminHandover.ApplyAsync(paths, settings, secrets, "admin.recovery.pending", NullLogger.Instance, CancellationToken.None);

        var admin = (await settings.GetAsync(CancellationToken.None)).Administration;
        // Recomputes PBKDF2-SHA256 with 210000 iterations and 32 bytes over the stored salt, and
        // the stored hash must match it.
        var expected = Rfc2898DeriveBytes.Pbkdf2("Initial-Code-42", Convert.FromBase64String(admin.PasswordSalt!), 210_000, HashAlgorithmName.SHA256, 32);
        Assert.Equal(Convert.ToBase64String(expected), admin.PasswordHash);
        Assert.False(File.Exists(pending));
        // The plain code must not appear anywhere in settings.json.
        Assert.DoesNotContain("Initial-Code-42", File.ReadAllText(Path.Combine(paths.DataDirectory, "settings.json")));
    }
}
