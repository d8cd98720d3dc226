using System;

namespace BackupManager.Core.Events;

/// <summary>
/// Задание снова выполняется успешно после состояния неизвестности/кризиса.
/// </summary>
public sealed record BackupRecoveredEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.BackupRecovered;

    /// <summary>
    /// Сколько времени задание не выполнялось вообще (с последней записи журнала до этого успешного запуска).
    /// </summary>
    public required TimeSpan OutageDuration { get; init; }

    /// <summary>
    /// Когда было последнее успешное выполнение до перерыва, для самого UI.
    /// </summary>
    public DateTimeOffset? LastSuccessBeforeOutageUtc { get; init; }
}
