/// <summary>
/// Database source model (PostgreSQL or SQL Server) plus immutable run records.
/// </summary>
using System.Text.Json;

namespace BackupManager.Core.Model;

/// <summary>
/// On-demand database dump configuration for one backup job. The database's native dump tool
/// (such as pg_dump or sqlcmd) produces the dump(s) that go into the backup archive.
/// </summary>
public sealed record DatabaseSource
{
    /// <summary>
    /// Folder inside the archive that holds database dump artifacts.
    /// </summary>
    public const string ArchiveRoot = "databases";

    /// <summary>
    /// Database engine.
    /// </summary>
    public DatabaseKind Kind { get; init; } = DatabaseKind.PostgreSql;
    /// <summary>
    /// Server host name.
    /// </summary>
    public required string Server { get; init; }
    /// <summary>
    /// TCP port. Typical defaults: 5432 PostgreSQL, 1433 SQL Server.
    /// </summary>
    public int Port { get; init; } = 5432;
    /// <summary>
    /// Authentication mode.
    /// </summary>
    public DatabaseAuthentication Authentication { get; init; } = DatabaseAuthentication.Password;
    /// <summary>
    /// SQL username.
    /// </summary>
    public string Username { get; init; } = string.Empty;
    /// <summary>
    /// Secret ID of the stored SQL password.
    /// </summary>
    public required string PasswordSecretId { get; init; }
    /// <summary>
    /// Optional list of databases to dump.
    /// </summary>
    public IReadOnlyList<string> Databases { get; init; } = [];
    /// <summary>
    /// When true, connections accept servers whose certificate does not validate.
    /// Defaults to false.
    /// </summary>
    public bool TrustServerCertificate { get; init; } = false;
    /// <summary>
    /// Local scratch folder for dump files.
    /// </summary>
    public string? DumpDirectory { get; init; }
    /// <summary>
    /// Optional folder containing database client tools, such as pg_dump or sqlcmd, when they are
    /// not present on PATH.
    /// </summary>
    public string? ToolsDirectory { get; init; }

    /// <summary>
    /// Human-readable description of the source.
    /// </summary>
    public string Describe() => Kind == DatabaseKind.PostgreSql
        ? $"PostgreSQL {Server.Trim()}:{Port}"
        : $"SQL Server {Server.Trim()}";
}

/// <summary>
/// Immutable facts about one job execution (even when failed/skipped).
/// </summary>
public sealed record BackupRunRecord
{
    /// <summary>
    /// Stable ID for the run.
    /// </summary>
    public required Guid RunId { get; init; }
    /// <summary>
    /// Source job.
    /// </summary>
    public required Guid JobId { get; init; }
    /// <summary>
    /// Name of the source job.
    /// </summary>
    public required string JobName { get; init; }
    /// <summary>
    /// Backup ID of the produced archive, if any.
    /// </summary>
    public Guid? BackupId { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    /// <summary>
    /// Null until finished.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public DateTimeOffset? ScheduledForUtc { get; init; }
    public required BackupStatus Status { get; init; }
    public BackupPhase? LastPhase { get; init; }
    public BackupType BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveSha256 { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public bool RemoteFileMissing { get; init; }
    public int AttemptCount { get; init; }
    public ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<StorageDelivery> Storages { get; init; } = [];
}
