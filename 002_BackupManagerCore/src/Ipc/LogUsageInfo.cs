/*
 * Init-only record of a log file count, total bytes, oldest file time, retention summary and
 * directory; both strings default to empty rather than null.
 */
using System;

namespace BackupManager.Core.Ipc;

public sealed record LogUsageInfo {
    public int FileCount { get; init; }
    public long TotalSizeBytes { get; init; }
    public DateTimeOffset? OldestFileUtc { get; init; }
    public string RetentionSummary { get; init; } = string.Empty;
    public string Directory { get; init; } = string.Empty;
}
