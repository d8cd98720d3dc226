/*
 * Tests the core library directly: JobStore persistence of jobs.json, the robocopy argument string
 * from BackupRunner, real robocopy runs with their exit codes and cancellation, Scheduler.IsDue's
 * once-a-day rule, and the chunked file encryption in BackupFileCrypto. The store tests reset the
 * shared data folder first because JobStore is used through static calls on one location. The run
 * tests use fresh temporary folders.
 */
using BackupManager.Core.Models;
using BackupManager.Core.Security;
using BackupManager.Core.Services;

namespace BackupManager.Tests;

public class JobStoreTests
{
    [Fact]
    public void Jobs_saved_to_jobs_json_load_back_with_options_and_schedule()
    {
        TestEnvironment.ResetData();
        var job = new BackupJob
        {
            Name = "Documents", Source = "/data/src", Destination = "/data/dst", Mirror = true,
            ScheduleEnabled = true, ScheduleDays = [DayOfWeek.Monday, DayOfWeek.Friday],
            ScheduleTime = new TimeSpan(6, 30, 0),
            Options = new RobocopyOptions { MultiThreaded = true, ThreadCount = 16, Retries = 5 }
        };

        JobStore.Save([job]);
        var loaded = Assert.Single(JobStore.Load());

        Assert.Equal(job.Id, loaded.Id);
        Assert.Equal("Documents", loaded.Name);
        Assert.True(loaded.Mirror);
        // Days are sorted before comparing, so the test does not depend on the order in which the
        // loaded collection holds them.
        Assert.Equal([DayOfWeek.Friday, DayOfWeek.Monday], loaded.ScheduleDays.OrderByDescending(d => d));
        Assert.Equal(new TimeSpan(6, 30, 0), loaded.ScheduleTime);
        Assert.Equal(16, loaded.Options.ThreadCount);
        Assert.Equal(5, loaded.Options.Retries);
        Assert.Equal(JobStatus.Ready, loaded.Status);
    }

    [Fact]
    public void An_unreadable_jobs_file_loads_as_an_empty_list_and_is_kept_aside_from_the_next_save()
    {
        TestEnvironment.ResetData();
        Directory.CreateDirectory(TestEnvironment.DataFolder);
        var path = Path.Combine(TestEnvironment.DataFolder, "jobs.json");
        // Removes a .bad file left by an earlier run, so the final assertion sees only what this
        // run set aside.
        File.Delete(path + ".bad");
        // A cut-off JSON array that cannot be parsed.
        File.WriteAllText(path, "[{ \"Name\": \"Documents\", ");

        Assert.Empty(JobStore.Load());
        JobStore.Save([new BackupJob { Name = "Photos" }]);

        // The next save must not overwrite the broken content, which is expected verbatim in the
        // .bad file beside jobs.json.
        Assert.Equal("[{ \"Name\": \"Documents\", ", File.ReadAllText(path + ".bad"));
    }
}

public class BackupRunnerArgumentTests
{
    [Fact]
    public void Mirror_replaces_the_additive_switches_and_drops_exclude_older()
    {
        var job = new BackupJob { Mirror = true, Options = new RobocopyOptions { Purge = true, ExcludeOlder = true } };
        // With Mirror set, /MIR stands in for /E and /PURGE, and /XO is left out even though
        // ExcludeOlder is set; Retries and WaitSeconds are unset here and come out as /R:2 /W:2.
        Assert.Equal("/MIR /R:2 /W:2 /NP /NJH", BackupRunner.BuildArguments(job));

        job.Mirror = false;
        Assert.Equal("/E /PURGE /XO /R:2 /W:2 /NP /NJH", BackupRunner.BuildArguments(job));
    }

    [Fact]
    public void Thread_count_is_clamped_and_retries_and_waits_are_never_negative()
    {
        var job = new BackupJob
        {
            Options = new RobocopyOptions
            {
                CopySubdirectories = false, ExcludeOlder = false, MultiThreaded = true, ThreadCount = 500,
                Retries = -1, WaitSeconds = 30, ListOnly = true
            }
        };
        // ThreadCount 500 becomes /MT:128 and Retries -1 becomes /R:0; with CopySubdirectories and
        // ExcludeOlder off, neither /E nor /XO appears.
        Assert.Equal("/MT:128 /R:0 /W:30 /L /NP /NJH", BackupRunner.BuildArguments(job));

        job.Options.ThreadCount = 0;
        // The lower clamp: 0 threads gives /MT:1.
        Assert.StartsWith("/MT:1 ", BackupRunner.BuildArguments(job));
    }
}

public class BackupRunnerRunTests
{
    [Fact]
    public async Task Files_are_copied_and_the_exit_code_says_so()
    {
        var source = TestEnvironment.TempFolder();
        var destination = TestEnvironment.TempFolder();
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        var lines = new List<string>();

        // Lines are added under a lock in case the callback is called from more than one thread.
        var result = await BackupRunner.RunAsync(new BackupJob { Source = source, Destination = destination },
            line => { lock (lines) lines.Add(line); }, CancellationToken.None);

        // Robocopy's exit code 1 means files were copied without failure, and Success must count
        // it as a success.
        Assert.Equal(1, result.ExitCode);
        Assert.True(result.Success);
        Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
        Assert.Contains(lines, l => l.Contains("a.txt"));
    }

    [Fact]
    public async Task A_missing_source_is_reported_as_a_failure()
    {
        var job = new BackupJob { Source = Path.Combine(TestEnvironment.TempFolder(), "missing"), Destination = TestEnvironment.TempFolder() };

        var result = await BackupRunner.RunAsync(job, _ => { }, CancellationToken.None);

        // Robocopy exit codes of 8 and above mean failure.
        Assert.True(result.ExitCode >= 8);
        Assert.False(result.Success);
    }

    [Fact]
    public async Task Cancelling_stops_the_run()
    {
        var source = TestEnvironment.TempFolder();
        var destination = TestEnvironment.TempFolder();
        for (var i = 0; i < 3000; i++)
            File.WriteAllText(Path.Combine(source, $"f{i:D4}.txt"), new string('x', 2000));
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            BackupRunner.RunAsync(new BackupJob { Source = source, Destination = destination }, _ => cts.Cancel(), cts.Token));

        Assert.True(Directory.GetFiles(destination).Length < 3000);
    }
}

public class SchedulerTests
{
    /// <summary>
    /// A fixed Monday at 08:00; the checks below shift it by hours and days.
    /// </summary>
    private static readonly DateTime Monday0800 = new(2026, 12, 14, 8, 0, 0);

    [Fact]
    public void A_job_is_due_on_its_day_after_its_time_once_a_day()
    {
        BackupJob Job() => new() { ScheduleEnabled = true, ScheduleDays = [DayOfWeek.Monday], ScheduleTime = new TimeSpan(7, 0, 0) };

        // Due: it is Monday, after 07:00, with no earlier run.
        Assert.True(Scheduler.IsDue(Job(), Monday0800));
        // At 06:00 the scheduled time has not come yet.
        Assert.False(Scheduler.IsDue(Job(), Monday0800.AddHours(-2)));
        // Tuesday is not a scheduled day.
        Assert.False(Scheduler.IsDue(Job(), Monday0800.AddDays(1)));
        var ranToday = Job();
        ranToday.LastRun = Monday0800.AddHours(-0.5);
        // A run half an hour earlier on the same day blocks a second one.
        Assert.False(Scheduler.IsDue(ranToday, Monday0800));
        ranToday.LastRun = Monday0800.AddDays(-7);
        // A run a week earlier does not count as today's run.
        Assert.True(Scheduler.IsDue(ranToday, Monday0800));
        var off = Job();
        off.ScheduleEnabled = false;
        Assert.False(Scheduler.IsDue(off, Monday0800));
        var noDays = Job();
        noDays.ScheduleDays = [];
        Assert.False(Scheduler.IsDue(noDays, Monday0800));
    }
}

public class BackupFileCryptoTests
{
    [Fact]
    public async Task An_encrypted_backup_decrypts_back_and_reordered_or_cut_chunks_are_refused()
    {
        var folder = TestEnvironment.TempFolder();
        string In(string name) => Path.Combine(folder, name);
        // Two full 65536-byte chunks plus 100 bytes, so the file ends with a partial third chunk.
        var data = new byte[2 * 65536 + 100];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(In("db.bak"), data);
        await BackupFileCrypto.EncryptFileAsync(In("db.bak"), In("db.enc"), "secret");

        await BackupFileCrypto.DecryptFileAsync(In("db.enc"), In("db.out"), "secret");
        Assert.Equal(data, File.ReadAllBytes(In("db.out")));

        // Header 22 bytes, then chunks of 4 + 12 + 65536 + 16 bytes: the first two change places.
        var file = File.ReadAllBytes(In("db.enc"));
        const int header = 22, chunk = 65568;
        var swapped = file[..header].Concat(file[(header + chunk)..(header + 2 * chunk)])
            .Concat(file[header..(header + chunk)]).Concat(file[(header + 2 * chunk)..]).ToArray();
        File.WriteAllBytes(In("swapped.enc"), swapped);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BackupFileCrypto.DecryptFileAsync(In("swapped.enc"), In("swapped.out"), "secret"));

        // Keeps the header, the whole first chunk and 2 bytes of the second, so decryption must
        // fail on the truncated chunk rather than stop quietly after the first.
        File.WriteAllBytes(In("cut.enc"), file[..(header + chunk + 2)]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BackupFileCrypto.DecryptFileAsync(In("cut.enc"), In("cut.out"), "secret"));
    }
}
