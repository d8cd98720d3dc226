/*
 * Decides whether a job is due: scheduling enabled, today listed, not yet run today, and the
 * scheduled time reached.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Services;

public static class Scheduler
{
    public static bool IsDue(BackupJob job, DateTime now)
    {
        if (!job.ScheduleEnabled || job.ScheduleDays.Count == 0)
            return false;
        if (!job.ScheduleDays.Contains(now.DayOfWeek))
            return false;
        // A null LastRun compares unequal, so a job that has never run can still be due.
        if (job.LastRun?.Date == now.Date)
            return false;

        // With ScheduleTime 02:30, the job is due at 03:00 but not at 02:00.
        var target = now.Date + job.ScheduleTime;
        return now >= target;
    }
}
