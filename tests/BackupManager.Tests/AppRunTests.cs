using BackupManager.Core.Abstractions;
using BackupManager.Core.Models;
using BackupManager.Core.Services;
using BackupManager.Service;
using BackupManager.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Tests;

// The desktop app's AppState and ActivityLogParser (linked from 001_BackupManager), behind the
// Backups, Dashboard and Log pages.
public class AppRunTests
{
    /// <summary>
    /// Drops blank lines and the first 22 characters of each line, so assertions compare only the
    /// text after them; a non-empty line shorter than that would throw.
    /// </summary>
    private static List<string> LogLines() =>
        File.ReadAllLines(BackupLog.FilePath).Where(l => l.Length > 0).Select(l => l[22..]).ToList();

    [Fact]
    public async Task A_batch_saves_each_outcome_and_the_activity_log_reads_it_back_with_the_services_scheduled_run()
    {
        TestEnvironment.ResetData();
        var state = new AppState();
        var docs = new BackupJob
        {
            Name = "Docs", Source = ServiceJobTests.SourceWithFiles(), Destination = TestEnvironment.TempFolder(),
            ScheduleEnabled = true, ScheduleDays = [DateTime.Now.DayOfWeek]
        };
        // This source folder is never created, so the job fails with robocopy code 16, seen both
        // in its status and in the log.
        var missing = new BackupJob { Name = "Missing", Source = Path.Combine(TestEnvironment.TempFolder(), "missing"), Destination = TestEnvironment.TempFolder() };
        state.AddJob(docs);
        state.AddJob(missing);
        // AddJob persists right away and keeps the insertion order.
        Assert.Equal([docs.Id, missing.Id], JobStore.Load().Select(j => j.Id));

        await state.RunJobsAsync([docs, missing], CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(docs.Destination, "f0001.txt")));
        Assert.Equal(("Success", JobStatus.Error(16)), (docs.Status, missing.Status));
        Assert.NotNull(docs.LastRun);
        Assert.Equal(docs.LastRun, JobStore.Load()[0].LastRun);
        var lines = LogLines();
        Assert.Equal($"=== Docs : {docs.Source} -> {docs.Destination} (additif) ===", lines[0]);
        Assert.Contains("--- Terminé : Docs (code robocopy 1) ---", lines);
        // Missing's line comes last, so the batch runs jobs in the order given.
        Assert.Equal("--- Terminé : Missing (code robocopy 16) ---", lines[^1]);

        // Dashboard and Log: a scheduled run by the service, a second later, reads back first.
        await Task.Delay(1100);
        await using var services = await ServiceJobTests.ServicesAsync();
        Assert.True(services.GetRequiredService<IBackupManagerService>().StartJob(docs.Id, scheduled: true).Started);
        await TestEnvironment.WaitUntil(() => services.GetRequiredService<IHistoryStore>().GetLatest().Count == 1);

        var entries = ActivityLogParser.ReadAll();
        Assert.Equal(entries.Select(e => e.Timestamp).OrderDescending(), entries.Select(e => e.Timestamp));
        // Kinds sorts the labels, so entries that share a timestamp may come back in any order.
        static string[] Kinds(IEnumerable<ActivityEntry> part) => part.Select(e => $"{e.JobName} {e.Kind}").Order().ToArray();
        Assert.Equal(["Docs Info", "Docs Success"], Kinds(entries.Take(2)));
        Assert.Equal(["Docs Info", "Docs Success", "Missing Danger", "Missing Info"], Kinds(entries.Skip(2)));
        // Only Docs has ScheduleEnabled, giving 2 jobs with 1 scheduled; the single Danger entry
        // is Missing's failure.
        Assert.Equal((2, 1), (state.TotalJobs, state.ScheduledJobs));
        Assert.Equal(entries.Count(e => e.Kind == ActivityKind.Danger), state.ErrorJobs);
        // LastRunAny matches the batch's latest non-Info entry within a second, not the service
        // run that came over a second later.
        Assert.Equal(entries.Skip(2).Where(e => e.Kind != ActivityKind.Info).Max(e => e.Timestamp), state.LastRunAny!.Value, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task A_cancelled_batch_stops_the_running_job_and_skips_the_next_one()
    {
        TestEnvironment.ResetData();
        var state = new AppState();
        // 3000 files keep Big copying long enough to be cancelled mid-run.
        var big = new BackupJob { Name = "Big", Source = ServiceJobTests.SourceWithFiles(3000), Destination = TestEnvironment.TempFolder() };
        // Next starts as Success, so the test can show that a skipped job keeps its earlier
        // status.
        var next = new BackupJob { Name = "Next", Source = ServiceJobTests.SourceWithFiles(), Destination = TestEnvironment.TempFolder(), Status = "Success" };
        state.AddJob(big);
        state.AddJob(next);
        using var cts = new CancellationTokenSource();

        var batch = state.RunJobsAsync([big, next], cts.Token);
        // Waiting for CurrentRun makes the cancel land during Big's run rather than before the
        // batch starts.
        await TestEnvironment.WaitUntil(() => state.CurrentRun is not null);
        cts.Cancel();
        await batch;

        Assert.Equal(("Cancelled", "Success"), (big.Status, next.Status));
        Assert.Empty(Directory.GetFiles(next.Destination));
        Assert.Equal("--- Annulé : Big ---", LogLines()[^1]);
        Assert.Contains(ActivityLogParser.ReadAll(), e => e.JobName == "Big" && e.Kind == ActivityKind.Warning);
        Assert.DoesNotContain(ActivityLogParser.ReadAll(), e => e.JobName == "Next");
    }
}
