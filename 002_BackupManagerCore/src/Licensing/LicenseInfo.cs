namespace BackupManager.Core.Licensing;

/// <summary>
/// Состояние лицензии для показа и для решения, выполнять ли резервное копирование.
/// </summary>
public sealed record LicenseInfo
{
    /// <summary>Состояние.</summary>
    public required LicenseState State { get; init; }

    /// <summary>Источник сведений о лицензии.</summary>
    public LicenseSource Source { get; init; }

    /// <summary>Резервное копирование разрешено.</summary>
    public bool CanBackup { get; init; }

    /// <summary>Выданные модули.</summary>
    public LicenseModules Modules { get; init; }

    /// <summary>Тип лицензии.</summary>
    public LicenseKind? Kind { get; init; }

    /// <summary>Заказчик.</summary>
    public string? Company { get; init; }

    /// <summary>Номер лицензии.</summary>
    public string? Number { get; init; }

    /// <summary>Дата окончания лицензии (UTC).</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>Момент остановки защиты (UTC).</summary>
    public DateTimeOffset? StopsAtUtc { get; init; }

    /// <summary>Пробная лицензия.</summary>
    public bool IsTrial { get; init; }

    /// <summary>Лицензия раннего доступа.</summary>
    public bool IsEarlyAccess { get; init; }

    /// <summary>Бесплатная редакция.</summary>
    public bool IsFreeEdition { get; init; }

    /// <summary>Срок обновлений (UTC).</summary>
    public DateTimeOffset? UpdatesUntilUtc { get; init; }

    /// <summary>Комплект модулей ограничен.</summary>
    public bool LimitedByGrant { get; init; }

    /// <summary>Код центра, если лицензия выдана центру.</summary>
    public string? CenterCode { get; init; }

    /// <summary>Дата окончания лицензии центра (UTC), если задана.</summary>
    public DateTimeOffset? CenterLicenseExpiresAtUtc { get; init; }

    /// <summary>Код текущей машины — его сообщают, чтобы привязать лицензию.</summary>
    public required string MachineCode { get; init; }

    /// <summary>Вид кода машины <see cref="MachineCode"/>.</summary>
    public HardwareCodeKind MachineCodeKind { get; init; }

    /// <summary>На этой машине есть ключ.</summary>
    public bool HasMachineKey { get; init; }

    /// <summary>Короткая подпись состояния для заголовка.</summary>
    public required string Headline { get; init; }

    /// <summary>Совет пользователю: что сделать в этом состоянии. Пуст — нечего предлагать.</summary>
    public string? Advice { get; init; }

    /// <summary>Проблема, которую нужно устранить. Пуст — лицензия в норме.</summary>
    public string? Problem { get; init; }

    /// <summary>Короткое сообщение онлайн-проверки для статуса.</summary>
    public string? OnlineMessage { get; init; }

    /// <summary>Адрес подтверждения пробного ключа.</summary>
    public string? TrialConfirmUrl { get; init; }

    /// <summary>Не активна или есть проблема — для панели «Лицензия».</summary>
    public bool NeedsAttention => State != LicenseState.Active || Problem != null;
}
