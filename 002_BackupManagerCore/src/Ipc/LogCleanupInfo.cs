/*
 * Init-only record pairing a removed-file count with a total of freed bytes.
 */
namespace BackupManager.Core.Ipc;

public sealed record LogCleanupInfo {
    public int RemovedFileCount { get; init; }
    public long FreedBytes { get; init; }
}
