/*
 * Immutable outcome of a storage test: overall success, a summary, an optional error category and
 * per-step results.
 */
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>
/// Details defaults to null when the constructor call leaves it out.
/// </summary>
public sealed record StorageTestStep(string Name, bool Success, string? Details = null);

public sealed record StorageTestResult
{
    public required bool Success { get; init; }
    public required IReadOnlyList<StorageTestStep> Steps { get; init; }
    public required string Summary { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
}
