using BackupManager.Core.Model;

namespace BackupManager.Core.Licensing;

/// <summary>Состояние лицензии машины.</summary>
public enum LicenseState
{
    /// <summary>Действующая лицензия.</summary>
    Active = 1,
    /// <summary>До конца срока меньше <see cref="LicensePolicy.WarningPeriod" /> — на экране предупреждение.</summary>
    Expiring,
    /// <summary>Данных нет, срок вышел или часы отстали: работать машина не вправе.</summary>
    Stopped
}

/// <summary>Состояние лицензии машины вместе с выбранным экземпляром, сроком и составом модулей.</summary>
public sealed record LicenseStanding
{
    /// <summary>Состояние лицензии.</summary>
    public required LicenseState State { get; init; }
    /// <summary>Выбранный экземпляр лицензии — по нему найден срок. Пусто — данных нет совсем.</summary>
    public LicenseEntitlement? Entitlement { get; init; }
    /// <summary>Состав лицензии — объединение модулей всех неистёкших экземпляров. При стопе пусто; проверяют одной строкой — <see cref="Allows" />.</summary>
    public LicenseModules Modules { get; init; }
    /// <summary>Срок выбранного экземпляра. Пусто — бессрочная лицензия или данных нет.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>Когда наступит стоп при текущих данных.</summary>
    public DateTimeOffset? StopsAtUtc { get; init; }
    /// <summary>Выбранный экземпляр — пробный.</summary>
    public bool IsTrial => Entitlement?.License.Trial == true;
    /// <summary>Выбранный экземпляр — досрочный доступ.</summary>
    public bool IsEarlyAccess => Entitlement?.License.EarlyAccess == true;
    /// <summary>Отметка часов, от которой текущее время отстало больше допуска; иначе пусто.</summary>
    public DateTimeOffset? ClockBehindOfUtc { get; init; }
    /// <summary>Машина вправе создавать резервные копии и докладывать — у всех состояний, кроме стопа.</summary>
    public bool CanWork => State != LicenseState.Stopped;

    /// <summary>Вправе ли машина пользоваться этими модулями: лицензия не остановлена и все они входят в состав.</summary>
    public bool Allows(LicenseModules required) =>
        CanWork && (Modules & required) == required;
}

/// <summary>Правила и сроки лицензирования: расчёт <see cref="LicenseStanding" />, уведомления и нужные заданию модули.</summary>
public static class LicensePolicy
{
    /// <summary>Срок пробного ключа.</summary>
    public static readonly TimeSpan TrialKeyPeriod = TimeSpan.FromDays(30);
    /// <summary>Срок ключа досрочного доступа.</summary>
    public static readonly TimeSpan EarlyAccessKeyPeriod = TimeSpan.FromDays(60);
    /// <summary>Прежний срок пробного ключа.</summary>
    public static readonly TimeSpan LegacyTrialKeyPeriod = TimeSpan.FromDays(7);
    /// <summary>Остаток срока, с которого лицензия считается истекающей.</summary>
    public static readonly TimeSpan WarningPeriod = TimeSpan.FromDays(30);
    /// <summary>Срок жизни разрешения, выписанного центром клиенту.</summary>
    public static readonly TimeSpan GrantLifetime = TimeSpan.FromDays(60);
    /// <summary>Остаток срока разрешения, с которого его обновляют заранее.</summary>
    public static readonly TimeSpan GrantRenewBefore = TimeSpan.FromDays(45);
    /// <summary>Допустимое отставание часов от последней отметки, не считающееся подменой.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(2);

    /// <summary>
    ///     Состояние машины по её экземплярам лицензии. Выбирается экземпляр с самым поздним сроком
    ///     (бессрочный — первым), состав — объединение модулей всех неистёкших экземпляров.
    /// </summary>
    public static LicenseStanding Evaluate(
        IEnumerable<LicenseEntitlement> entitlements, DateTimeOffset now,
        DateTimeOffset? clockMarkUtc = null)
    {
        var list = entitlements.ToList();
        var active = list
            .OrderByDescending(e => e.ExpiresAtUtc ?? DateTimeOffset.MaxValue)
            .ThenBy(e => e.Source)
            .FirstOrDefault();
        var modules = list
            .Where(e => e.ExpiresAtUtc is not { } expire || now < expire)
            .Aggregate(LicenseModules.None, (sum, e) => sum | e.License.Modules);

        // Бессрочная лицензия действует независимо от часов.
        if (active is { ExpiresAtUtc: null })
            return new LicenseStanding { State = LicenseState.Active, Entitlement = active, Modules = modules };

        // Часы отстали от последней отметки больше допуска — признак подмены.
        if (clockMarkUtc is { } clockMark && now < clockMark - ClockTolerance)
            return new LicenseStanding
            {
                State = LicenseState.Stopped,
                Entitlement = active,
                ExpiresAtUtc = active?.ExpiresAtUtc,
                ClockBehindOfUtc = clockMark
            };

        if (active is { ExpiresAtUtc: { } expires } && now < expires)
            return new LicenseStanding
            {
                State = now >= expires - WarningPeriod ? LicenseState.Expiring : LicenseState.Active,
                Entitlement = active,
                Modules = modules,
                ExpiresAtUtc = expires,
                StopsAtUtc = expires
            };

        // Данных нет или срок вышел.
        return new LicenseStanding
        {
            State = LicenseState.Stopped, Entitlement = active,
            ExpiresAtUtc = active?.ExpiresAtUtc, StopsAtUtc = active?.ExpiresAtUtc
        };
    }

    /// <summary>Прибавляет срок к моменту, не переполняя: при выходе за предел — <see cref="DateTimeOffset.MaxValue" />.</summary>
    public static DateTimeOffset Add(DateTimeOffset moment, TimeSpan span) =>
        moment <= DateTimeOffset.MaxValue - span ? moment + span : DateTimeOffset.MaxValue;

    /// <summary>Какое уведомление о лицензии показать сейчас.</summary>
    public static LicenseNoticeStage NoticeStage(LicenseStanding standing, DateTimeOffset now) => standing.State switch
    {
        LicenseState.Expiring when standing.ExpiresAtUtc!.Value - now is var left =>
            left <= TimeSpan.FromDays(1) ? LicenseNoticeStage.Expiring1 :
            left <= TimeSpan.FromDays(7) ? LicenseNoticeStage.Expiring7 :
            standing.IsEarlyAccess ? LicenseNoticeStage.None : LicenseNoticeStage.Expiring30,
        LicenseState.Stopped when standing.ClockBehindOfUtc is not null => LicenseNoticeStage.ClockBehind,
        LicenseState.Stopped => LicenseNoticeStage.Stopped,
        _ => LicenseNoticeStage.None
    };

    /// <summary>Какие модули нужны заданию: файлы при наличии источников и модуль его базы данных.</summary>
    public static LicenseModules RequiredModules(BackupJob job) =>
        (job.Sources.Count > 0 ? LicenseModules.Files : LicenseModules.None) |
        (job.Database?.Kind switch
        {
            DatabaseKind.MsSql => LicenseModules.MsSql,
            DatabaseKind.PostgreSql => LicenseModules.PostgreSql,
            _ => LicenseModules.None
        });

    /// <summary>Названия модулей для надписей — через запятую.</summary>
    public static string Describe(LicenseModules modules)
    {
        var names = new List<string>();
        if (modules.HasFlag(LicenseModules.Files)) names.Add("файлы");
        if (modules.HasFlag(LicenseModules.MsSql)) names.Add("MS SQL Server");
        if (modules.HasFlag(LicenseModules.PostgreSql)) names.Add("PostgreSQL");
        return names.Count == 0 ? "ничего" : string.Join(", ", names);
    }
}
