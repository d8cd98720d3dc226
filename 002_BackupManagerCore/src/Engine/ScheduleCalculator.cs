/*
 * Computes a job's next run time in local wall-clock time. Interval jobs run a fixed number of
 * minutes from now, daily jobs at the next occurrence of a time of day, and weekly jobs on the
 * next matching weekday at that time. Manual jobs get the latest possible time, or no time at all
 * when the job is first enabled.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Engine;

public static class ScheduleCalculator
{
    /// <summary>
    /// Calcule la prochaine heure d'exécution selon le type de planification.
    /// </summary>
    public static DateTime CalculateNextRun(BackupJob job)
    {
        var now = DateTime.Now;

        // Any schedule type other than the three listed, Manual included, maps to
        // DateTime.MaxValue.
        return job.ScheduleType switch
        {
            ScheduleType.Interval =>
                now.AddMinutes(job.IntervalMinutes),

            ScheduleType.Daily =>
                CalculateDaily(job.DailyTime),

            ScheduleType.Weekly =>
                CalculateWeekly(job.WeeklyDay, job.DailyTime),

            _ => DateTime.MaxValue // Manual — jamais
        };
    }

    /// <summary>
    /// Nouvelle tâche activée sans heure prévue (<see cref="BackupJob.NextRun"/>) :
    /// Manuel → pas de calcul ; Intervalle/Quotidien/Hebdomadaire → prochaine occurrence (comme l’interface).
    /// </summary>
    public static DateTime? NextRunOnEnable(BackupJob job)
    {
        // Manual jobs get null here instead of the MaxValue that CalculateNextRun would give them.
        if (job.ScheduleType == ScheduleType.Manual)
            return null;
        return CalculateNextRun(job);
    }

    private static DateTime CalculateDaily(TimeSpan? time)
    {
        // A daily job with no configured time gets MaxValue, the same result as a manual job.
        if (time == null) return DateTime.MaxValue;

        var today = DateTime.Today.Add(time.Value);
        // The comparison is strict, so a time equal to now rolls to tomorrow. At 14:00, a time of
        // 09:30 gives tomorrow 09:30, while 18:00 gives today 18:00.
        return today > DateTime.Now
            ? today
            : today.AddDays(1); // Demain
    }

    private static DateTime CalculateWeekly(DayOfWeek? day, TimeSpan? time)
    {
        // With no weekday set, the result is exactly seven days from now and the configured time
        // is ignored.
        if (day == null) return DateTime.Now.AddDays(7);

        var today = DateTime.Today;
        // Adding 7 before the modulo keeps the result in 0..6. If today is Friday (5) and the
        // target is Monday (1), (1-5+7)%7 = 3 days ahead; the same weekday gives 0.
        var daysUntil = ((int)day.Value - (int)today.DayOfWeek + 7) % 7;
        var nextDay = today.AddDays(daysUntil);
        // A missing time means midnight of that day.
        var nextRun = nextDay.Add(time ?? TimeSpan.Zero);

        // Si c'est aujourd'hui mais l'heure est passée → semaine prochaine
        if (nextRun <= DateTime.Now)
            nextRun = nextRun.AddDays(7);

        return nextRun;
    }
}
