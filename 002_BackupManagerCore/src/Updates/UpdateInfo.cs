using System;

namespace BackupManager.Core.Updates;

/// <summary>Неизменяемое состояние обновления для интерфейса.</summary>
public sealed record UpdateInfo
{
    /// <summary>Установленная версия приложения.</summary>
    public required string CurrentVersion { get; init; }

    /// <summary>Фаза на момент среза.</summary>
    public UpdatePhase Phase { get; init; }

    /// <summary>Версия, найденная поиском; непуста только когда она новее установленной.</summary>
    public string? AvailableVersion { get; init; }

    /// <summary>Дата выпуска из манифеста того же источника, что и версия; нужна интерфейсу напоминания.</summary>
    public DateOnly? AvailableReleaseDate { get; init; }

    /// <summary>Последняя версия из манифеста, в том числе более старая.</summary>
    public string? LatestVersion { get; init; }

    /// <summary>Сообщение для строки состояния: понятная пользователю причина ошибки или итог поиска.</summary>
    public string? Message { get; init; }

    /// <summary>Момент завершения последней проверки по UTC; пусто, пока проверок не было.</summary>
    public DateTimeOffset? LastCheckedUtc { get; init; }

    /// <summary>Почему проверка не прошла; пусто в успешном состоянии.</summary>
    public string? LastCheckError { get; init; }

    /// <summary>Обновление можно установить.</summary>
    public bool CanInstall { get; init; }

    /// <summary>Причина, почему обновление нельзя установить; пусто, когда <see cref="CanInstall"/> истина.</summary>
    public string? CannotInstallReason { get; init; }

    /// <summary>Файл журнала установки; пусто, пока он не создан.</summary>
    public string? InstallerLogPath { get; init; }

    /// <summary>Байт скачано при потоковой загрузке пакета.</summary>
    public long? DownloadedBytes { get; init; }

    /// <summary>Общее число байт пакета, известное после старта загрузки.</summary>
    public long? TotalBytes { get; init; }

    /// <summary>Доля загруженного пакета; пусто до старта загрузки.</summary>
    public int? DownloadPercent => DownloadedBytes is { } received && TotalBytes is { } total && total > 0
        ? (int)Math.Clamp(received * 100L / total, 0L, 100L)
        : null;

    /// <summary>Истина в фазах, когда не должны стартовать вторая проверка или вторая загрузка.</summary>
    public bool InProgress => Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Verifying;
}
