namespace BackupManager.Core.Model;

/// <summary>
/// Bericht eines PC-Clients nach einem Sicherungslauf (Schema v1).
/// </summary>
/// <remarks>
/// Dieselbe Klasse dient beiden Richtungen: der PC schreibt sie, die Distribution liest sie.
/// </remarks>
public sealed record BackupReport
{
    /// <summary>Zielordner der Berichte im Sicherungsspeicher.</summary>
    public const string RemoteFolderName = "reports";

    /// <summary>Endung der Berichtsdatei.</summary>
    public const string FileExtension = ".report.json";

    /// <summary>Aktuelle Berichtsversion.</summary>
    public int SchemaVersion { get; init; } = 1;

    public required Guid ReportId { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required ReportKind Kind { get; init; }

    public string? ClientName { get; init; }

    public required string MachineName { get; init; }

    /// <summary>Laufzeit-Version des Clients.</summary>
    public string AppVersion { get; init; } = string.Empty;

    public Guid? JobId { get; init; }

    public string? JobName { get; init; }

    public Guid? RunId { get; init; }

    public Guid? BackupId { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }

    public DateTimeOffset? CompletedAtUtc { get; init; }

    public BackupStatus? Status { get; init; }

    public BackupType? BackupType { get; init; }

    public long FileCount { get; init; }

    public long TotalBytes { get; init; }

    public long ArchiveSizeBytes { get; init; }

    public string? ArchiveFileName { get; init; }

    public string? RemotePath { get; init; }

    public string? ArchiveSha256 { get; init; }

    public int BackupsKept { get; init; }

    public long StoredBytes { get; init; }

    public int AttemptsMade { get; init; }

    public ErrorCategory? ErrorCategory { get; init; }

    public string? ErrorMessage { get; init; }

    public string? TechnicalDetails { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public string? StorageHost { get; init; }

    public TimeSpan ExpectedInterval { get; init; }

    /// <summary>Optionale Signatur des Berichts.</summary>
    public string? Signature { get; init; }

    /// <summary>Jobs, die am PC existieren.</summary>
    public IReadOnlyList<ReportedJob>? Jobs { get; init; }

    /// <summary>Eigenständige Signatur über die Job-Definitionen.</summary>
    public string? JobsSignature { get; init; }

    public string BuildFileName() =>
        $"{CreatedAtUtc.UtcDateTime:yyyy-MM-dd_HH-mm-ss}_{ReportId:N}{FileExtension}";
}

/// <summary>Ein Job, wie der PC ihn kennt.</summary>
public sealed record ReportedJob(Guid Id, string Name, bool Enabled);
