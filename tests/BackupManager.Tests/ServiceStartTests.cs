/*
 * Starts the built service as a separate dotnet process over a freshly emptied shared data folder
 * holding one saved job, then checks end to end that its scheduler runs that job. Standard output
 * and error go into one buffer that is printed as the failure message if the job's end line does
 * not reach the backup log within 60 seconds. The process tree is killed in finally, so a failed
 * assertion still stops the service.
 */
using System.Diagnostics;
using BackupManager.Core.Services;

namespace BackupManager.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task The_built_service_starts_and_runs_a_due_job()
    {
        TestEnvironment.ResetData();
        var job = ServiceJobTests.SavedJob(ServiceJobTests.SourceWithFiles());
        // The service's own build output, of the same configuration as the tests (bin/<configuration>/net10.0).
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        // With a base directory of bin/Release/net10.0/, trimming the trailing separator makes
        // Parent give Release rather than net10.0.
        var start = new ProcessStartInfo("dotnet", Path.Combine(TestEnvironment.RepoRoot, "003_BackupManagerService", "bin", configuration, "net10.0", "BackupManager.Service.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = TestEnvironment.TempFolder()
        };
        // The child gets the test process's PATH, which TestEnvironment's static constructor put
        // stubs/robocopy in front of.
        start.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH");
        using var service = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        // Both handlers can run at once on different threads, hence the shared lock.
        service.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        service.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        try
        {
            // Waits for the job's end line in the log, not for the file's existence alone.
            try { await TestEnvironment.WaitUntil(() => File.Exists(BackupLog.FilePath) && File.ReadAllText(BackupLog.FilePath).Contains("--- Terminé : Docs"), 60); }
            catch (TimeoutException) { lock (output) Assert.Fail(output.ToString()); }
            Assert.Contains("=== Docs (planifiée) :", File.ReadAllText(BackupLog.FilePath));
            Assert.True(File.Exists(Path.Combine(job.Destination, "f0001.txt")));
        }
        finally
        {
            // Runs even when an assertion throws.
            service.Kill(entireProcessTree: true);
        }
    }
}
