/*
 * Immutable result types for archive work: details of one entry, the outcome of creating an
 * archive (counts, sizes, skipped files, metadata), the outcome of verifying one, and a value-type
 * snapshot of write progress.
 */
using System;
using System.Collections.Generic;
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Сведения о записи архива.</summary>
public sealed record ArchiveEntryInfo
{
    public required string Name { get; init; }

    public required long SizeBytes { get; init; }

    /// <summary>
    /// This is not required, so it stays 0 when the producer does not set it.
    /// </summary>
    public long CompressedSizeBytes { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }

    public bool IsDirectory { get; init; }
}

/// <summary>Итог создания архива.</summary>
public sealed record ArchiveCreationResult
{
    public required long FileCount { get; init; }

    public required long TotalBytes { get; init; }

    public required long ArchiveSizeBytes { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when no files
    /// were skipped.
    /// </summary>
    public IReadOnlyList<ScanIssue> SkippedFiles { get; init; } = Array.Empty<ScanIssue>();

    public required BackupMetadata Metadata { get; init; }
}

/// <summary>Итог проверки архива.</summary>
public sealed record ArchiveVerificationResult
{
    public required bool Success { get; init; }

    public required long EntryCount { get; init; }

    public bool MetadataPresent { get; init; }

    public string? FailureReason { get; init; }
}

/// <summary>Ход записи архива.</summary>
public readonly record struct ArchiveWriteProgress(long FilesProcessed, long BytesProcessed, string? CurrentFile);
