/*
 * Result of listing a folder: subfolder names and file entries on success, or an error message on
 * failure.
 */
using System.Collections.Generic;

namespace BackupManager.Core.Ipc;

public sealed record StorageFolderListing {
    public required bool Success { get; init; }
    public required string Path { get; init; }
    public IReadOnlyList<string> Folders { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<StorageFileEntry> Files { get; init; } = System.Array.Empty<StorageFileEntry>();
    public string? Error { get; init; }

    /// <summary>
    /// Leaves Folders and Files at their shared empty-array defaults.
    /// </summary>
    public static StorageFolderListing Failure(string path, string error) => new() {
        Success = false,
        Path = path,
        Error = error
    };
}

/// <summary>
/// One file's name, size in bytes and optional modification time.
/// </summary>
public sealed record StorageFileEntry(string Name, long SizeBytes, System.DateTimeOffset? ModifiedUtc);
