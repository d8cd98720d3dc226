namespace BackupManager.Core.Updates;

/// <summary>Решает по состоянию проверки обновлений, показывать ли ненавязчивую строку-приглашение.</summary>
public static class UpdatePrompt
{
    /// <summary>
    /// Показывать строку? — да, когда на сайте есть готовое к установке обновление, его ещё не ставят,
    /// установку можно запустить — и пользователь его не отклонял.
    /// </summary>
    /// <param name="info">Состояние проверки.</param>
    /// <param name="dismissedVersion">
    /// Какую версию пользователь убрал строкой раньше, или <see langword="null"/>, если не отклонял.
    /// Та же версия на повторной проверке уже не пристаёт; а вышла версия новее — строка показывается снова.
    /// </param>
    public static bool ShouldShow(UpdateInfo? info, string? dismissedVersion)
    {
        if (info is null || info.AvailableVersion is not { Length: > 0 } available || !info.CanInstall || info.InProgress)
            return false;
        if (info.Phase is UpdatePhase.DownloadingManifest or UpdatePhase.DownloadingInstaller or UpdatePhase.Verifying or UpdatePhase.Installing)
            return false; // обновление уже качают или ставят — подсказывать нечего
        return !string.Equals(available, dismissedVersion, StringComparison.Ordinal);
    }

    /// <summary>Текст для строки: <c>Резервный копировщик 1.5.3 от 02.11.2026. Установка займёт пару минут, копии в это время не прервутся — служба дождётся их конца.</c></summary>
    public static string Describe(UpdateInfo info, string product)
    {
        var dateText = info.AvailableReleaseDate is { } d ? $" от {d:dd.MM.yyyy}" : string.Empty;
        return $"{product} {info.AvailableVersion}{dateText}. " +
            "Установка займёт пару минут, копии в это время не прервутся — служба дождётся их конца.";
    }
}
