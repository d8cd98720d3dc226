namespace BackupManager.Core.Events;

/// <summary>
/// Итоговый архив, который задание обязано было получить, не найден в хранилище
/// при проверке после загрузки (например, файл удалён на стороне хранилища
/// или загрузка оборвалась).
/// </summary>
/// <remarks>
/// Отдельный тип события, потому что для пользователя «файл пропал/отклонён
/// после удачного upload» — это другая ситуация, чем «сервер упал» (StorageUnavailableEvent)
/// или «бэкап не запустился» (BackupMissedEvent).
/// </remarks>
public sealed record StorageFileMissingEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.StorageFileMissing;

    /// <summary>
    /// Имя файла архива, которого не оказалось в хранилище при проверке (уже
    /// без пути — guideline запрещает раскрывать локальную файловую структуру;
    /// полное имя с датой нужно пользователю, чтобы понять, какой именно).
    /// </summary>
    public required string ArchiveFileName { get; init; }

    /// <summary>
    /// Удалённый путь, по которому файл искали, — для диагностики (куда эта
    /// проверка «смотрела», какой каталог в бакете не нашёл).
    /// </summary>
    public required string RemotePath { get; init; }

    /// <inheritdoc />
    /// <remarks>
    /// Привязан к удалённому пути архива — один пропавший файл не
    /// множит тосты от догоняющих проверок в той же сессии.
    /// </remarks>
    public override string? DeduplicationKey => $"storage-missing:{RemotePath}";
}
