/*
 * Immutable alert record identified by Key; its required members must be set when it is created,
 * and the rest may stay null.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

public sealed record AlertRecord
{
    public required string Key { get; init; }
    public required AlertState State { get; init; }
    public string? Reason { get; init; }
    public required DateTimeOffset FirstDetectedUtc { get; init; }
    public DateTimeOffset? LastSentUtc { get; init; }
    public Guid? RunId { get; init; }
}
