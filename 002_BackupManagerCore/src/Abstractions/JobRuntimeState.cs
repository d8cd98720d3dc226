/*
 * Per-job scheduling timestamps in an immutable record; every member except JobId is nullable and
 * stays null until it is set.
 */
namespace BackupManager.Core.Abstractions;

public sealed record JobRuntimeState
{
    public required Guid JobId { get; init; }
    public DateTimeOffset? ScheduleProcessedUpToUtc { get; init; }
    public DateTimeOffset? LastMissedNotifiedForUtc { get; init; }
    public DateTimeOffset? LastScheduledRunUtc { get; init; }
    public DateTimeOffset? RetryAfterFailureUtc { get; init; }
}
