/*
 * Keeps one backup job from running in two processes at once by holding a system-wide named
 * semaphore of count one. TryAcquire builds the name from the job id, or from a cleaned-up job
 * name when the id is empty. It tries once without waiting and returns a release action, which the
 * caller must invoke after the run.
 */
using System.Text.RegularExpressions;

namespace BackupManager.Core.Engine;

/// <summary>
/// Prevents the same job from running concurrently in different processes.
/// </summary>
public static class CrossProcessJobLock
{
    public static bool TryAcquire(Guid jobId, string? jobName, out Action? release)
    {
        release = null;
        string key;
        if (jobId != Guid.Empty)
        {
            key = $"Global\\ZenvoMex.Job.{jobId:N}";
        }
        else
        {
            // With no id and no name there is nothing to lock on, so the run proceeds.
            if (string.IsNullOrWhiteSpace(jobName)) return true;
            var safe = Regex.Replace(jobName.Trim(), @"[^A-Za-z0-9_\-\. ]", "_");
            key = @"Global\ZenvoMex.Job." + safe;
        }

        Semaphore sem;
        try
        {
            sem = new Semaphore(1, 1, key, out _);
        }
        catch
        {
            return true;
        }

        try
        {
            if (!sem.WaitOne(TimeSpan.Zero))
            {
                sem.Dispose();
                return false;
            }
        }
        catch
        {
            try { sem.Dispose(); } catch { }
            return true;
        }

        var released = false;
        release = () =>
        {
            if (released) return;
            released = true;
            try { sem.Release(); } catch { }
            try { sem.Dispose(); } catch { }
        };
        return true;
    }
}
