/*
 * Immutable description of a remote file: its name, full path, size and an optional modification
 * time.
 */
namespace BackupManager.Core.Abstractions;

public sealed record RemoteFileInfo
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required long SizeBytes { get; init; }
    public DateTimeOffset? ModifiedUtc { get; init; }
}
