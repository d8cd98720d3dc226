using BackupManager.Core.Model;

namespace BackupManager.Core.Licensing;

/// <summary>
///     Файл разрешения машины клиента: подписанная центром клиента запись о том, что эту машину
///     можно обслуживать до указанного срока.
/// </summary>
public sealed record MachineGrant
{
    /// <summary>Расширение файла разрешения в общей папке центра клиента.</summary>
    public const string FileExtension = ".grant.json";

    /// <summary>Текущая версия схемы разрешения.</summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>Версия схемы разрешения.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Ключ лицензии, на который выдано разрешение.</summary>
    public required string LicenseKey { get; init; }
    /// <summary>Центр клиента, выписавший разрешение.</summary>
    public required string Authority { get; init; }
    /// <summary>Машина, на которую выдано разрешение: имя и открытый ключ.</summary>
    public required string MachineName { get; init; }
    public required string PublicKey { get; init; }
    /// <summary>Когда выдано разрешение.</summary>
    public required DateTimeOffset IssuedAtUtc { get; init; }
    /// <summary>До какого момента действует разрешение.</summary>
    public required DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Сведения об оборудовании центра; необязательно.</summary>
    public string? CenterHardware { get; init; }

    /// <summary>Подпись разрешения.</summary>
    public string? Signature { get; init; }

    /// <summary>Имя файла разрешения в общей папке — по имени и открытому ключу машины.</summary>
    public string BuildFileName() => ClientIdentity.FileNameFor(MachineName, PublicKey, FileExtension);
}

/// <summary>Результат проверки разрешения.</summary>
public sealed record GrantCheck
{
    /// <summary>Лицензия, подтверждённая разрешением. Пусто — проверка не прошла, причина в <see cref="Problem" />.</summary>
    public LicenseData? License { get; init; }
    /// <summary>Центр клиента, выписавший разрешение.</summary>
    public string? CenterCode { get; init; }
    public string? Problem { get; init; }

    public bool IsValid => License is not null;

    public static GrantCheck Fail(string problem) => new() { Problem = problem };
}
