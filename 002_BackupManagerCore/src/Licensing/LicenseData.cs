using System.Text.Json.Serialization;

namespace BackupManager.Core.Licensing;

/// <summary>
/// Содержимое лицензии.
/// </summary>
public sealed record LicenseData
{
    /// <summary>Текущая версия схемы лицензии.</summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>Версия схемы лицензии.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Номер лицензии.</summary>
    public required string Number { get; init; }
    /// <summary>Номер выпуска. Для обычной лицензии revision=1.</summary>
    public int Revision { get; init; } = 1;
    /// <summary>Тип лицензии.</summary>
    public required LicenseKind Kind { get; init; } = LicenseKind.Unknown;
    /// <summary>Заказчик.</summary>
    public required string Company { get; init; }

    /// <summary>Код центра, если лицензия выдана центру.</summary>
    public string? CenterCode { get; init; }

    /// <summary>Код машины.</summary>
    public string? MachineCode { get; init; }

    /// <summary>Рабочих мест по лицензии.</summary>
    public int Seats { get; init; } = LicensePolicy.SingleSeat;

    /// <summary>Пробная лицензия.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Trial { get; init; }

    /// <summary>Лицензия раннего доступа.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EarlyAccess { get; init; }

    /// <summary>Выданные модули.</summary>
    public LicenseModules Modules { get; init; }

    /// <summary>Дата выдачи (UTC).</summary>
    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>Бессрочная лицензия (<see langword="null"/>) или дата окончания (UTC).</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>Срок обновлений (UTC) — независим от <see cref="ExpiresAtUtc"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? UpdatesUntilUtc { get; init; }

    /// <summary>Минимальная версия схемы, нужная для этой лицензии.</summary>
    [JsonIgnore]
    public int RequiredSchemaVersion =>
        EarlyAccess ? 3
        : UpdatesUntilUtc is not null || (Trial && ExpiresAtUtc is { } expiresAt &&
            expiresAt - IssuedAtUtc > LicensePolicy.LegacyTrialKeyPeriod + TimeSpan.FromDays(1))
            ? 2
            : 1;

    /// <summary>Номер для отображения с учётом revision.</summary>
    [JsonIgnore]
    public string DisplayNumber => Revision <= 1 ? Number : $"{Number}, выпуск {Revision}";
}
