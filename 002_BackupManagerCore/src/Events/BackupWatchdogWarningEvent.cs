using System;
using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

/// <summary>
/// Watchdog уровня ниже Failed: задание просрочило дедлайн (интервал * множитель),
/// но пока ещё продолжает считаться работающим или под давлением.
/// </summary>
public sealed record BackupWatchdogWarningEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.BackupWatchdogWarning;

    /// <summary>
    /// Сколько времени прошло с момента последнего успешного холостого/итогового запуска.
    /// </summary>
    public required TimeSpan TimeSinceLastSuccess { get; init; }

    /// <summary>
    /// Ожидаемый интервал по расписанию или окно допуска.
    /// </summary>
    public required TimeSpan ExpectedInterval { get; init; }

    /// <summary>
    /// Последнее успешное выполнение (для контекста в UI).
    /// </summary>
    public DateTimeOffset? LastSuccessUtc { get; init; }

    /// <summary>
    /// Что именно неладно для диагностики.
    /// </summary>
    public required JobHealthState Health { get; init; }

    /// <summary>
    /// Человекочитаемое объяснение; без raw exception — только маркированное значение.
    /// </summary>
    public string Reason { get; init; } =
        "Резервное копирование просрочено относительно целевого интервала.";

    /// <inheritdoc />
    public override string? DeduplicationKey => JobId is null ? null : $"{JobId}:watchdog";
}
