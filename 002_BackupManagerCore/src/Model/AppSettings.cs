/*
 * Immutable settings records with init-only properties, each section type exposing a shared
 * Default instance, and AppSettings grouping the sections. Since nothing can be assigned after
 * construction, a change has to produce a new record through a with-expression or initializer,
 * which leaves the shared defaults untouched.
 */
namespace BackupManager.Core.Model;

/// <summary>Глобальные настройки приложения. Редактируются в окне «Настройки»; при сохранении
/// требуют пароль администратора.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// Default is simply a new AppSettings, so every section in it comes from that section type's
    /// own Default.
    /// </summary>
    public static readonly AppSettings Default = new();

    /// <summary>
    /// Each section is initialised from its type's Default, so an AppSettings built with only some
    /// sections set keeps the rest at their defaults.
    /// </summary>
    public NotificationSettings Notifications { get; init; } = NotificationSettings.Default;

    public SchedulerSettings Scheduler { get; init; } = SchedulerSettings.Default;

    public LoggingSettings Logging { get; init; } = LoggingSettings.Default;

    public PerformanceSettings Performance { get; init; } = PerformanceSettings.Default;

    public RestoreDefaults RestoreDefaults { get; init; } = RestoreDefaults.Default;

    public StorageHealthSettings StorageHealth { get; init; } = StorageHealthSettings.Default;

    public AdministrationSettings Administration { get; init; } = AdministrationSettings.Default;

    public ReportingSettings Reporting { get; init; } = ReportingSettings.Default;
}

/// <summary>
/// The reference-type members here default to null, so code that reads this section must expect
/// null thumbprints and a null DedicatedStorage in a fresh configuration.
/// </summary>
public sealed record ReportingSettings
{
    /// <summary>
    /// This constant key names the secret that holds the dedicated storage password, which keeps
    /// the password itself out of this record.
    /// </summary>
    public const string DedicatedStoragePasswordSecretId = "reporting.storage.password";

    public static readonly ReportingSettings Default = new();

    /// <summary>Куда отправлять периодические отчёты. Hub — защищённый канал агента/Hub; Storage — общий
    /// дисковый учётный ящик со случайными доменными именами файлов.</summary>
    public ReportDestination Destination { get; init; } = ReportDestination.Hub;

    /// <summary>Если отдельного хранилища ещё нет, можно временно писать в учётный ящик задания.</summary>
    public bool FallbackToJobStorage { get; init; } = true;

    /// <summary>Отдельное профильное хранилище (для eDisk/WebDAV в секрете хранится только пароль). Для
    /// File-управляемого хранилища Backup Manager создаёт требуемую ACL-перегородку автоматически.</summary>
    public StorageTarget? DedicatedStorage { get; init; }

    public bool Enabled { get; init; } = true;

    public bool HonorBlockList { get; init; } = true;

    public string? HubCertificateThumbprint { get; init; }

    /// <summary>Разрешить Hub/Office ставить управляющие команды для заданий этого компьютера. По умолчанию
    /// выключено: сначала сервер наблюдает отчётность, затем оператор явно включает удалённое управление.</summary>
    public bool AllowHubJobManagement { get; init; } = false;

    /// <summary>Отдельный Hub-сертификат для команд управления. Если пусто, отчётный сертификат не используется
    /// как управляющий — для команд нужен отдельный, более сильно защищённый ключ оператора.</summary>
    public string? HubJobsThumbprint { get; init; }

    /// <summary>
    /// UploadInterval defaults to five minutes and OutboxRetention to fourteen days; both are
    /// stored exactly as given, with no range check in the record.
    /// </summary>
    public TimeSpan UploadInterval { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan OutboxRetention { get; init; } = TimeSpan.FromDays(14);
}

/// <summary>Настройки администрирования приложения. В базе хранится не исходный пароль, а PBKDF2-хеш с солью.</summary>
public sealed record AdministrationSettings
{
    /// <summary>
    /// Default has Login admin, 210000 iterations and null hash, salt and recovery fields, so a
    /// fresh install has no stored password until one is saved.
    /// </summary>
    public static readonly AdministrationSettings Default = new();

    /// <summary>Основной административный логин. Сам пароль не хранится в открытом виде и не попадает в секрет.</summary>
    public string Login { get; init; } = "admin";

    /// <summary>Base64 PBKDF2-SHA256 хеш пароля. Значение можно воспроизвести только с той же солью и числом итераций.</summary>
    public string? PasswordHash { get; init; }

    /// <summary>Base64 криптографическая случайная соль для <see cref="PasswordHash"/>; задаётся при первом сохранении пароля.</summary>
    public string? PasswordSalt { get; init; }

    /// <summary>Высокий, но не чрезмерный для диалога администратора порог PBKDF2 для защиты при копировании родовой БД.</summary>
    public int Iterations { get; init; } = 210_000;

    /// <summary>Base64 PBKDF2-SHA256 хеш однопользовательского восстановочного кода; сам код не хранится в базе.</summary>
    public string? RecoveryCodeHash { get; init; }

    /// <summary>Соль восстановочного кода. Отдельная соль не позволяет подобрать одну таблицу Rainbow для обоих полей.</summary>
    public string? RecoveryCodeSalt { get; init; }
}

/// <summary>Общий планировщик заданий резервного копирования.</summary>
public sealed record SchedulerSettings
{
    /// <summary>
    /// Default has a 30-second tick, is not paused, allows one job at a time, and uses a 15-minute
    /// watchdog with a factor of 1.5. With that factor, a run whose computed limit is 40 minutes
    /// counts as hung after 60 minutes with no output, provided it has also gone past the minimum
    /// limit.
    /// </summary>
    public static readonly SchedulerSettings Default = new();

    /// <summary>Интервал цикла проверки расписания между опросами. По умолчанию — 30 с.</summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Глобальная остановка планировщика без удаления заданий. Требует пароль администратора; активные
    /// ручные и запланированные запуски продолжаются до своего завершения, новые запуски не создаются.</summary>
    public bool Paused { get; init; } = false;

    /// <summary>Ограничение одновременного выполнения заданий (ручных и плановых). По умолчанию одно.</summary>
    public int MaxConcurrentJobs { get; init; } = 1;

    /// <summary>Интервал фоновой проверки «зависших» запусков (watchdog): процесс, висящий без вывода
    /// дольше расчётного лимита, аварийно завершается. По умолчанию — 15 минут.</summary>
    public TimeSpan WatchdogInterval { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>Множитель расчётного лимита исполнения: запуск считается зависшим, только если сверх этого
    /// множителя <i>и</i> сверх минимального лимита он провисел без единого байта вывода от процесса.</summary>
    public double WatchdogOverdueFactor { get; init; } = 1.5;
}
