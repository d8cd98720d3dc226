using System.Text.Json;
using BackupManager.Core.Model;

namespace BackupManager.Core.Ipc;

/// <summary>
/// A backup found on the remote Network Backup Share — the service-managed
/// source used to restore a job to <em>any</em> machine.
/// </summary>
public sealed record RemoteBackupSummary
{
    public required string FileName { get; init; }
    public required string RemotePath { get; init; }
    public required long SizeBytes { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>Set only for archives of an item that still carries metadata.</summary>
    public string? JobName { get; init; }

    /// <summary>
    /// The item this archive was made from, when its metadata sidecar still
    /// exists.
    /// </summary>
    public Guid? JobId { get; init; }
    public BackupType BackupType { get; init; }
    public string? Sha256 { get; init; }
    public long? FileCount { get; init; }

    /// <summary>
    /// False when neither the metadata sidecar nor the wrapper declares the
    /// archive.
    /// </summary>
    public bool HasMetadata { get; init; }

    /// <summary>
    /// What the item is called, independent of the file name.
    /// </summary>
    public string? ItemName { get; init; }
}

/// <summary>
/// Request to restore from the remote Backup Share or from a local archive.
/// </summary>
public sealed record RestoreCommand
{
    /// <summary>
    /// The item to restore, by identity. Null targets whatever folder
    /// <see cref="RemoteArchivePath"/> is.
    /// </summary>
    public Guid? JobId { get; init; }

    public string RemoteArchivePath { get; init; } = string.Empty;

    /// <summary>Storage target index for remote restores.</summary>
    public int StorageIndex { get; init; }

    /// <summary>
    /// Restore the SQL dumps as databases. False leaves the dumps as restored
    /// plain files.
    /// </summary>
    public bool RestoreDatabases { get; init; }

    /// <summary>Laid over a database already there. False keeps it and skips the dump.</summary>
    public bool ReplaceExistingDatabases { get; init; }

    public string? DatabaseTargetName { get; init; }
    public string? LocalArchivePath { get; init; }
    public required string DestinationPath { get; init; }
    public string? ArchivePassword { get; init; }
    public bool VerifyArchive { get; init; } = true;
    public bool Overwrite { get; init; }
    public bool KeepBoth { get; init; }
    public bool PreserveTimestamps { get; init; } = true;
    public string? ExpectedSha256 { get; init; }
}

/// <summary>
/// The service's answer to a backup request.
/// </summary>
public sealed record RunStartedResult(
    bool Started,
    Guid OperationId,
    string? Refusal = null,
    bool ClientBlocked = false,
    bool LicenseRequired = false);

public sealed record StorageCheckResult(
    bool Success,
    string Summary,
    IReadOnlyList<string> Steps);
