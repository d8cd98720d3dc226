/*
 * Launches robocopy for a job as a hidden child process and forwards each stdout and stderr line
 * to a callback. Start returns a RunningBackup handle for pausing, resuming and stopping the
 * process. Its Completion task awaits the exit and then disposes the process. RunAsync builds on
 * Start and adds cancellation, which kills the process tree. BuildArguments maps the job's options
 * to switches, and QuotePath makes the paths safe for robocopy's parser.
 */
using System.Diagnostics;
using System.Text;
using BackupManager.Core.Models;

namespace BackupManager.Core.Services;

public class BackupResult
{
    public int ExitCode { get; init; }
    /// <summary>
    /// Robocopy exit codes below 8 report copies or differences without failure, so 1 counts as
    /// success and 8 or higher does not.
    /// </summary>
    public bool Success => ExitCode < 8;
}

public class RunningBackup
{
    private readonly Process _process;

    public BackupJob Job { get; }
    public bool IsPaused { get; private set; }
    public bool WasStopped { get; private set; }
    public Task<BackupResult> Completion { get; }

    internal RunningBackup(BackupJob job, Process process, Task<BackupResult> completion)
    {
        Job = job;
        _process = process;
        Completion = completion;
    }

    public void Pause()
    {
        // Completion is checked before HasExited, so a process already disposed by
        // WaitAndDisposeAsync is never touched. The IsPaused check keeps suspend and resume calls
        // paired.
        if (IsPaused || Completion.IsCompleted || _process.HasExited)
            return;
        ProcessSuspension.Suspend(_process);
        IsPaused = true;
    }

    public void Resume()
    {
        if (!IsPaused || Completion.IsCompleted || _process.HasExited)
            return;
        ProcessSuspension.Resume(_process);
        IsPaused = false;
    }

    public void Stop()
    {
        // The flag is set before the kill, so it is true even when the process has already ended
        // or the kill throws.
        WasStopped = true;
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Process already gone.
        }
    }
}

public static class BackupRunner
{
    public static RunningBackup Start(BackupJob job, Action<string> onLine)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "robocopy.exe",
            Arguments = $"{QuotePath(job.Source)} {QuotePath(job.Destination)} {BuildArguments(job)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.GetEncoding(850),
            StandardErrorEncoding = Encoding.GetEncoding(850),
        };

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // A null Data value marks the end of the stream and is dropped. The callbacks run on
        // thread-pool threads, and lines from the two streams can arrive concurrently.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };

        process.Start();
        // Handlers are attached before Start and reading begins right after it, so no early output
        // line is missed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The wait starts at once. Once it finishes, the Process object is disposed and must not
        // be used.
        var completion = WaitAndDisposeAsync(process);
        return new RunningBackup(job, process, completion);
    }

    private static async Task<BackupResult> WaitAndDisposeAsync(Process process)
    {
        try
        {
            await process.WaitForExitAsync();
            return new BackupResult { ExitCode = process.ExitCode };
        }
        finally
        {
            process.Dispose();
        }
    }

    public static async Task<BackupResult> RunAsync(BackupJob job, Action<string> onLine, CancellationToken ct)
    {
        var running = Start(job, onLine);
        // If the token is already cancelled, Register runs Stop at once. Disposing the
        // registration at the end stops a later cancel from reaching a finished run.
        await using var registration = ct.Register(running.Stop);
        var result = await running.Completion;
        // Cancellation surfaces only after robocopy has exited. A cancel that arrives after exit
        // but before this line still throws.
        ct.ThrowIfCancellationRequested();
        return result;
    }

    public static string BuildArguments(BackupJob job)
    {
        var o = job.Options;
        var args = new List<string>();

        // /MIR implies /E plus /PURGE, so those two options are skipped for mirror jobs.
        if (job.Mirror)
        {
            args.Add("/MIR");
        }
        else
        {
            if (o.CopySubdirectories) args.Add("/E");
            if (o.Purge) args.Add("/PURGE");
        }
        if (o.Move) args.Add("/MOVE");
        if (o.RestartableMode) args.Add("/Z");
        if (o.BackupMode) args.Add("/B");
        // ThreadCount 500 gives /MT:128.
        if (o.MultiThreaded) args.Add($"/MT:{Math.Clamp(o.ThreadCount, 1, 128)}");
        if (o.UnbufferedIO) args.Add("/J");
        if (o.CopyAll) args.Add("/COPYALL");
        if (o.CopySecurity) args.Add("/SEC");
        if (o.DirectoryTimestamps) args.Add("/DCOPY:T");
        if (o.ExcludeJunctions) args.Add("/XJ");
        // Mirror jobs must copy older source files too, so /XO applies only when not mirroring.
        if (!job.Mirror && o.ExcludeOlder) args.Add("/XO");
        if (o.ExcludeNewer) args.Add("/XN");
        if (o.ExcludeChanged) args.Add("/XC");
        if (o.ExcludeExtra) args.Add("/XX");
        if (o.ExcludeLonely) args.Add("/XL");
        if (o.ArchiveOnly) args.Add("/A");
        if (o.ArchiveOnlyReset) args.Add("/M");

        args.Add($"/R:{Math.Max(0, o.Retries)}");
        args.Add($"/W:{Math.Max(0, o.WaitSeconds)}");

        if (o.Verbose) args.Add("/V");
        if (o.ListOnly) args.Add("/L");
        if (o.ShowFullPath) args.Add("/FP");
        if (o.IncludeTimestamps) args.Add("/TS");

        // Suppress progress percentages and the job header.
        args.Add("/NP");
        args.Add("/NJH");

        // With default options and no mirror, the result is "/E /XO /R:2 /W:2 /NP /NJH".
        return string.Join(" ", args);
    }

    private static string QuotePath(string path)
    {
        // Robocopy treats a trailing backslash as an escaped quote, so avoid it.
        var trimmed = path.Trim();
        // Surrounding spaces are trimmed first. A trailing backslash is then doubled, so C:\Data\
        // becomes "C:\Data\\".
        if (trimmed.EndsWith('\\'))
            trimmed += "\\";
        return $"\"{trimmed}\"";
    }
}
