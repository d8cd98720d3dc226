using System.Text.Json.Serialization;

namespace BackupManager.Core.Model;

public sealed record BackupMetadata
{
    /// <summary>Nome interno do metadata dentro do ZIP.</summary>
    public const string EntryName = "backup.json";

    /// <summary>Sufixo do arquivo de metadados gravado ao lado do arquivo de backup.</summary>
    public const string SidecarExtension = ".meta.json";

    public int SchemaVersion { get; init; } = 1;

    public required Guid BackupId { get; init; }
    public required Guid RunId { get; init; }
    public required Guid JobId { get; init; }
    public required string JobName { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }

    // -------- modo de backup (v1.5) --------

    /// <summary>Full, Differential ou Incremental.</summary>
    public BackupType BackupType { get; init; } = BackupType.Full;

    /// <summary>Identifica a cadeia à qual este backup pertence.
    /// Null em metadata antigo.</summary>
    public Guid? ChainId { get; init; }

    /// <summary>Posição deste backup dentro da cadeia. 0 = base.</summary>
    public int ChainIndex { get; init; }

    /// <summary>Nome do arquivo-base do qual este backup depende.
    /// Null quando o backup não depende de outro.</summary>
    public string? BaseArchiveFileName { get; init; }

    /// <summary>Data/hora de corte: só arquivos modificados depois deste instante
    /// entram no backup. Null quando não se aplica.</summary>
    public DateTimeOffset? ChangesSinceUtc { get; init; }

    public required string AppVersion { get; init; }
    public string? MachineName { get; init; }

    public required IReadOnlyList<BackupSourceMetadata> Sources { get; init; }

    public long FileCount { get; init; }
    public long TotalBytes { get; init; }

    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveSha256 { get; init; }
    public required string ArchiveFileName { get; init; }

    public IReadOnlyList<string> SkippedFiles { get; init; } = [];

    public IReadOnlyList<DatabaseDumpMetadata> Databases { get; init; } = [];

    /// <summary>Indica se o arquivo de backup está criptografado.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Encrypted { get; init; }

    /// <summary>Nome legível atribuído ao item no Gerenciador de Backups.
    /// Opcional; não é gravado quando nulo.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ItemName { get; init; }
}

/// <summary>
/// Informações do dump de um banco de dados incluído no backup.
/// </summary>
public sealed record DatabaseDumpMetadata
{
    public required DatabaseKind Kind { get; init; }
    public required string Name { get; init; }
    public required string ArchivePath { get; init; }

    /// <summary>Hostname/IP do servidor do banco. Opcional.</summary>
    public string? Server { get; init; }
    public string? ServerVersion { get; init; }
    public long SizeBytes { get; init; }
}

public sealed record BackupSourceMetadata
{
    public required string SourcePath { get; init; }
    public required string ArchiveRoot { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
}
