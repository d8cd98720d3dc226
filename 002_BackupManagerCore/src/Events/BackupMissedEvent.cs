using System;

namespace BackupManager.Core.Events;

/// <summary>
/// Пропущенный запуск бэкапа из-за выключенного компьютера / неработающей службы.
/// Генерируется <c>MissedBackupDetector</c> в момент старта сервиса.
/// </summary>
public sealed record BackupMissedEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.BackupMissed;

    /// <summary>
    /// Когда по графику задание должно было стартовать.
    /// Для расчёта дедупликации используется именно эта метка — чтобы событие
    /// о пропуске не повторилось для того же слота графика при следующем старте службы.
    /// </summary>
    public required DateTimeOffset ScheduledForUtc { get; init; }

    /// <summary>
    /// Момент старта службы (когда detector заметил пропуск).
    /// Полезно для UI: «Сервис был запущен X, странно — мы должны были работать в Y».
    /// </summary>
    public required DateTimeOffset ServiceStartedAtUtc { get; init; }

    /// <summary>
    /// Будет ли задание запущено сейчас, в рамках этого же старта службы.
    /// Обычно <c>true</c> (catch-up), но может быть <c>false</c>, если окно запуска
    /// уже недоступно или в конфигурации явно отключён catch-up пропусков.
    /// </summary>
    public required bool WillRunNow { get; init; }

    /// <summary>
    /// Краткое пояснение для UI, почему пропуск был обнаружен.
    /// </summary>
    public string Reason { get; init; } = "Компьютер был выключен или служба не работала.";

    /// <inheritdoc />
    public override string? DeduplicationKey => JobId is null
        ? null
        : $"{JobId}:backup-missed:{ScheduledForUtc:O}";
}
