using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

/// <summary>
/// A state change the runtime reports for operator awareness.
/// </summary>
public abstract record NotificationEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public required DateTimeOffset OccurredAtUtc { get; init; }

    public abstract NotificationKind Kind { get; }

    /// <summary>The job the event belongs to, when there is one — <see langword="null"/>
    /// for host-level events.</summary>
    public Guid? JobId { get; init; }
    public string? JobName { get; init; }

    public Guid? RunId { get; init; }

    /// <summary>
    /// Collapses a repeat of the same condition into one report rather than one per
    /// occurrence. Null means every occurrence is distinct.
    /// </summary>
    public virtual string? DeduplicationKey => null;
}

/// <summary>
/// A backup has been admitted and is about to do work.
/// </summary>
public sealed record BackupStartedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupStarted;

    /// <summary>
    /// The scheduled instant a catch-up run is filling in — distinct from
    /// <see cref="NotificationEvent.OccurredAtUtc"/>, which is when it actually began.
    /// </summary>
    public DateTimeOffset? ScheduledForUtc { get; init; }
}

/// <summary>
/// A run completed successfully.
/// </summary>
public sealed record BackupSucceededEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupSucceeded;

    public required string ArchiveFileName { get; init; }
    public required long ArchiveSizeBytes { get; init; }
    public required TimeSpan Duration { get; init; }

    /// <summary>
    /// Catalog identifier of the backup this run produced.
    /// </summary>
    public Guid? BackupId { get; init; }

    /// <summary>Number of backups the retention prune left on record afterwards.</summary>
    public int BackupsKept { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A run ended without completing.
/// </summary>
public sealed record BackupFailedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupFailed;

    public required ErrorCategory Category { get; init; }

    /// <summary>Short human-readable reason, suitable for a toast body.</summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Deeper diagnostic detail for the operator view. Null when only a short
    /// message was available.
    /// </summary>
    public string? TechnicalSummary { get; init; }

    public required int AttemptsMade { get; init; }
    public required int MaxAttempts { get; init; }

    /// <summary>
    /// The phase that failed, when known.
    /// </summary>
    public BackupPhase? FailedPhase { get; init; }

    /// <summary>
    /// When the next scheduled run falls due, when it can be worked out.
    /// </summary>
    public DateTimeOffset? NextScheduledRunUtc { get; init; }

    public override string? DeduplicationKey =>
        JobId is { } jobId ? $"{jobId}:backup-failed" : null;
}

/// <summary>
/// A run was cancelled.
/// </summary>
public sealed record BackupCancelledEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupCancelled;

    /// <summary>
    /// The phase the run was in when it was stopped, when known.
    /// </summary>
    public BackupPhase? CancelledPhase { get; init; }
}

/// <summary>
/// A run completed but with warnings worth surfacing. Distinct from a failed run:
/// the backup exists.
/// </summary>
public sealed record BackupWarningEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.BackupWarning;
    public required IReadOnlyList<string> Warnings { get; init; }
}
