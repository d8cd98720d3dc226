namespace BackupManager.Core.Events;

/// <summary>
/// Облачное хранилище (или конкретный провайдер) недоступно — сеть отвалилась,
/// OAuth истёк в фоновом режиме, 502 от провайдера на всех ретраях и т.п.
/// </summary>
/// <remarks>
/// Испускается из <c>BackupExecutor</c>, когда исключение — последняя
/// попытка, и его тип/сообщение указывают на недоступность хранилища, а не на
/// проблему файла/архивации/расписания внутри RenteniaBackup.
/// </remarks>
public sealed record StorageUnavailableEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.StorageUnavailable;

    /// <summary>
    /// Хост/провайдер, который не выдержал (например, <c>1fichier.com</c> или
    /// машинное имя SMB-share). Не RemotePath — это полное имя файла, которое
    /// раскрывает структуру бэкапов; привязываем только к точке подключения.
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Краткое объяснение для UI, например: «Сеть недоступна» или «Просрочен токен
    /// облачного хранилища». Не raw exception message — только маркированное значение.
    /// </summary>
    public required string Reason { get; init; }

    /// <inheritdoc />
    /// <remarks>
    /// Ключ зависит только от хоста, поэтому повторные сообщения о недоступности
    /// одного и того же хранилища дедуплицируются на уровне подписчика,
    /// как и для StorageFileMissingEvent.
    /// </remarks>
    public override string? DeduplicationKey => $"storage-unavailable:{Host}";
}
