/*
 * Keeps daily and monthly run counts in an encrypted JSON file and checks them against a licence's
 * optional caps. RecordRun and CanRunNow derive the same day and month keys from
 * LicenseTimeGuard's time in local form. A stored count applies only while its key matches the
 * current one. The caps take effect only if RecordRun is called for every run, because CanRunNow
 * reads nothing but this file.
 */
using System.Globalization;
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Security;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Licensing;

/// <summary>
/// Tracks how many backup jobs have run today and this calendar month, so the
/// per-day/per-month run caps of the license can be enforced. Day and month are
/// taken from the trusted UTC time (see <see cref="LicenseTimeGuard"/>) converted
/// to the user's local time, rather than from the plain system clock.
///
/// The counter is stored encrypted in the app's data folder.
/// </summary>
public static class JobRunCounter
{
    /// <summary>
    /// Persisted shape; each key string records which day or month its count belongs to.
    /// </summary>
    private sealed class CounterState
    {
        public string DayKey { get; set; } = string.Empty;
        public int RunsToday { get; set; }
        public string MonthKey { get; set; } = string.Empty;
        public int RunsThisMonth { get; set; }
    }

    private static string CounterFilePath => Path.Combine(AppPaths.Root, "job-run-counter.dat");

    public static void RecordRun()
    {
        // Day/month keys come from the trusted clock, converted to local time.
        var (trusted, _) = LicenseTimeGuard.GetTrustedUtcNow();
        var local = trusted.ToLocalTime();
        var dayKey = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var monthKey = local.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        var state = ReadState();
        // If the stored DayKey differs from today's, the old count is dropped and this run becomes
        // the first, so counts never carry across days.
        state.RunsToday = state.DayKey == dayKey ? state.RunsToday + 1 : 1;
        state.DayKey = dayKey;

        // Same rule per month; both counters are updated before a single write, so the file never
        // holds one without the other.
        state.RunsThisMonth = state.MonthKey == monthKey ? state.RunsThisMonth + 1 : 1;
        state.MonthKey = monthKey;

        WriteState(state);
    }

    public static bool CanRunNow(LicenseInfo license, out string? reason)
    {
        reason = null;
        // Same clock as RecordRun(), so the keys compared here match the recorded ones.
        var (trusted, _) = LicenseTimeGuard.GetTrustedUtcNow();
        var local = trusted.ToLocalTime();
        var dayKey = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var monthKey = local.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        var state = ReadState();
        // A stale key means no runs are recorded for the current period, so it counts as zero
        // without rewriting the file.
        var currentDayRuns = state.DayKey == dayKey ? state.RunsToday : 0;
        var currentMonthRuns = state.MonthKey == monthKey ? state.RunsThisMonth : 0;

        // A null cap means unlimited. The test is >=, so with a cap of 3 and three recorded runs
        // the fourth is refused. The daily cap is tested first, so its reason wins when both caps
        // are reached.
        if (license.MaxJobRunsPerDay is { } dayCap && currentDayRuns >= dayCap)
        {
            reason = Loc.F("license.daily_cap", dayCap);
            return false;
        }
        if (license.MaxJobRunsPerMonth is { } monthCap && currentMonthRuns >= monthCap)
        {
            reason = Loc.F("license.monthly_cap", monthCap);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing, blank, undecryptable or malformed file yields an empty state, which CanRunNow
    /// treats as zero runs.
    /// </summary>
    private static CounterState ReadState()
    {
        try
        {
            if (!File.Exists(CounterFilePath))
                return new CounterState();

            var encoded = File.ReadAllText(CounterFilePath);
            if (string.IsNullOrWhiteSpace(encoded))
                return new CounterState();

            var json = SecretProtector.Unprotect(encoded);
            if (string.IsNullOrWhiteSpace(json))
                return new CounterState();

            return JsonSerializer.Deserialize<CounterState>(json) ?? new CounterState();
        }
        catch
        {
            return new CounterState();
        }
    }

    private static void WriteState(CounterState state)
    {
        try
        {
            // Creates the data folder on first write. Errors here, in protecting or in writing are
            // swallowed, so RecordRun never throws.
            Directory.CreateDirectory(AppPaths.Root);
            var json = JsonSerializer.Serialize(state);
            File.WriteAllText(CounterFilePath, SecretProtector.Protect(json));
        }
        catch
        {
        }
    }
}
