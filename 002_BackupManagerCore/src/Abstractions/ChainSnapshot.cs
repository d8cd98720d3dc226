/*
 * Immutable snapshot of one job's chain: an update time plus file entries, each giving an archive
 * path, a size and a last write time.
 */
namespace BackupManager.Core.Abstractions;

public sealed record ChainFileEntry(string ArchivePath, long SizeBytes, DateTimeOffset LastWriteTimeUtc);

public sealed record ChainSnapshot
{
    public required Guid JobId { get; init; }
    public required Guid ChainId { get; init; }
    public required DateTimeOffset UpdatedUtc { get; init; }
    public required IReadOnlyDictionary<string, ChainFileEntry> Files { get; init; }
}
