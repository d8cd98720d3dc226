namespace BackupManager.Core.Model;

/// <summary>
/// Resultado da entrega de um backup para um storage específico. Aparece em
/// <see cref="BackupRecord.Deliveries"/>, permitindo saber, depois, se o backup
/// chegou em cada destino e por que falhou onde falhou — sem
/// misturar o histórico de tentativas de destinos diferentes.
/// </summary>
public sealed record StorageDelivery
{
    /// <summary>Posição do storage nos campos <c>StorageName*</c> do job (0-based). Base estável para consultar os arrays paralelos do registro (<c>RemotePathUsed</c>, <c>BackupsKeptPerStorage</c>, <c>BytesStoredPerStorage</c>) com segurança, mesmo quando o mesmo nome aparece mais de uma vez na lista de destinos. Preferir este campo, não o nome, para saber se atingiu exatamente a posição N.</summary>
    public int Index { get; init; }

    /// <summary>Nome do storage como aparece no job.</summary>
    public required string Storage { get; init; }

    /// <summary>Se o upload para este storage terminou com sucesso.</summary>
    public bool Delivered { get; init; }

    /// <summary>Caminho remoto usado. Relevante sobretudo em ftp/local, que não deriva o destino do nome do arquivo da forma que o Google Drive faz.</summary>
    public string? RemotePath { get; init; }

    /// <summary>Tentativas gastas neste destino (1 ou mais; 0 se a extração inteira falhou antes de chegar aqui).</summary>
    public int AttemptsMade { get; init; }

    /// <summary>Quantos backups este destino reteve ao final (após aplicar a retenção daqui — cada destino tem a sua própria janela), incluindo o recém-entregue.</summary>
    public int BackupsKept { get; init; }

    /// <summary>Bytes efetivamente armazenados neste destino para este backup (após o destino aplicar a cifra dele, se configurada).</summary>
    public long StoredBytes { get; init; }

    /// <summary>Categoria da falha, ou <c>null</c> se o destino teve sucesso. Permite agrupar falhas sem ter de ler a mensagem.</summary>
    public ErrorCategory? ErrorCategory { get; init; }

    /// <summary>Última mensagem de erro deste destino.</summary>
    public string? ErrorMessage { get; init; }
}
