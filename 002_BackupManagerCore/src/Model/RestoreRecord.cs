namespace BackupManager.Core.Model;

/// <summary>
/// Registro de auditoria de um restore executado. Espelha o papel de
/// <see cref="BackupRecord"/> para o caminho restore, com modelo próprio — não
/// reutiliza os campos de backup (storages remotos, checksum de extração).
/// </summary>
public sealed record RestoreRecord
{
    /// <summary>Id único deste restore.</summary>
    public required Guid RestoreId { get; init; }

    /// <summary>Id do backup restaurado, quando conhecido; <c>null</c> caso contrário.</summary>
    public Guid? BackupId { get; init; }

    /// <summary>Id do job de backup dono do backup restaurado, quando conhecido (mesma ressalva de <see cref="BackupId"/> em <c>null</c>).</summary>
    public Guid? JobId { get; init; }

    /// <summary>Nome do arquivo restaurado.</summary>
    public required string ArchiveFileName { get; init; }

    /// <summary>Instante UTC em que o restore começou.</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>Instante UTC em que o restore terminou. <c>null</c> enquanto ainda em andamento.</summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>Pasta de destino do restore.</summary>
    public required string DestinationPath { get; init; }

    /// <summary>Resultado geral do restore. Razão de existir como campo, não derivado de <see cref="FilesFailed"/>: um restore pode falhar por motivo estrutural (arquivo não existe, cifra inválida, pré-checagem de espaço) com <see cref="FilesFailed"/> = 0 — o status precisa carregar essa distinção sozinho.</summary>
    public required RestoreStatus Status { get; init; }

    /// <summary>Quantos arquivos foram restaurados com sucesso (escritos no destino).</summary>
    public long FilesRestored { get; init; }

    /// <summary>Quantos arquivos pulados sem falha.</summary>
    public long FilesSkipped { get; init; }

    /// <summary>Quantos arquivos sobrescreveram algo já existente no destino.</summary>
    public long FilesOverwritten { get; init; }

    /// <summary>Quantos arquivos falharam ao restaurar.</summary>
    public long FilesFailed { get; init; }

    /// <summary>Bytes escritos no destino (soma dos tamanhos dos arquivos restaurados com sucesso).</summary>
    public long BytesRestored { get; init; }

    /// <summary>Categoria da falha que encerrou o restore, ou <c>null</c> se não houve falha.</summary>
    public ErrorCategory? ErrorCategory { get; init; }

    /// <summary>Mensagem crua da falha (útil para diagnóstico — pode conter caminhos e detalhes de infraestrutura locais; sanitização fica para o display/export).</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Avisos acumulados durante o restore.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
