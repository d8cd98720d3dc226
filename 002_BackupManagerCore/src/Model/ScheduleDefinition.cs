namespace BackupManager.Core.Model;

/// Manual or automatic; automatic — on the clock or after intervals.
public enum ScheduleKind { Manual, Daily, Weekly, Monthly, Interval }

/// Start scheduling settings. The defaults — no schedule at all: defining the schedule
/// is the administrator's decision.
public sealed record ScheduleDefinition
{
    public static readonly ScheduleDefinition Manual = new() { Kind = ScheduleKind.Manual };

    public ScheduleKind Kind { get; init; } = ScheduleKind.Manual;

    /// Time of day in the chosen time zone (Daily/Weekly/Monthly).
    public TimeSpan TimeOfDay { get; init; } = TimeSpan.FromHours(3);

    /// Extra times within the same day — "three times a day" is three items here.
    public IReadOnlyList<TimeSpan> ExtraTimesOfDay { get; init; } = [];

    /// Interval between runs in minutes for the Interval kind.
    public int IntervalMinutes { get; init; } = 60;

    /// Days of week for the Weekly kind.
    public IReadOnlyList<DayOfWeek> DaysOfWeek { get; init; } = [];

    /// Day of month for the Monthly kind.
    public int DayOfMonth { get; init; } = 1;

    /// Interval in days for the Daily kind.
    public int IntervalDays { get; init; } = 15;

    /// Interval in months for the Monthly kind.
    public int IntervalMonths { get; init; } = 3;

    /// Where the day intervals and the months are counted from.
    public DateOnly? AnchorDate { get; init; }

    /// Time zone by identifier: schedules depend on the operator's choice.
    public string TimeZoneId { get; init; } = TimeZoneInfo.Local.Id;

    /// Whether to catch up with a run missed while the program was off.
    public bool RunMissed { get; init; } = true;

    /// How often this schedule runs, if known.
    public TimeSpan? ExpectedInterval { get; init; }
}

/// Retention policy: "keep N chains" counts chains, not archives.
public sealed record RetentionPolicy
{
    public static readonly RetentionPolicy Default = new();

    public int KeepLastCount { get; init; } = 10;

    public int ChainLength { get; init; } = 10;

    public TimeSpan StaleUploadAge { get; init; } = TimeSpan.FromHours(24);
}

public sealed record RetrySettings
{
    public static readonly RetrySettings Default = new();

    /// Attempt count including the first one.
    public int MaxAttempts { get; init; } = 5;

    /// Pauses between attempts: 10 seconds, 30, a minute, five, then five again.
    public IReadOnlyList<TimeSpan> Delays { get; init; } =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(5),
    ];
}
