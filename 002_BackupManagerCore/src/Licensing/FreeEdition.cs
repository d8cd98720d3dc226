using BackupManager.Core.Model;
namespace BackupManager.Core.Licensing;

/// <summary>
/// Что доступно без лицензии.
/// </summary>
public static class FreeEdition
{
    /// <summary>Сколько заданий выполняется без ключа.</summary>
    public const int MaxJobs = 3;

    /// <summary>Возможности полной версии, перечисленные одной строкой.</summary>
    public const string PaidFeatures =
        "теневые копии VSS, копии 1С и баз данных, шифрование, FTP, SFTP, WebDAV и S3, несколько хранилищ в задании";

    /// <summary>Доступно ли хранилище без ключа: только сетевая папка.</summary>
    public static bool AllowsStorage(StorageKind kind)
        => kind == StorageKind.NetworkShare;

    /// <summary>Почему задание свыше бесплатной редакции, или null, если укладывается в неё.</summary>
    public static string? Problem(BackupJob job)
    {
        var paid = new List<string>();

        if (job.Database is not null) paid.Add("копия базы данных");
        if (job.OneC?.Bases is { Count: > 0 }) paid.Add("выгрузка баз 1С");

        if (!AllowsStorage(job.Storage.Kind)) paid.Add("хранилище " + StorageName(job.Storage.Kind));
        if (job.AdditionalStorages.Count > 0) paid.Add("несколько хранилищ");
        if (job.ArchivePasswordSecretId is not null) paid.Add("шифрование архива");
        if (job.ShadowCopy != ShadowCopyMode.Disabled) paid.Add("теневые копии VSS");

        if (paid.Count > 0)
            return "В бесплатной редакции нет: " + string.Join(", ", paid)
                + ". Это есть в полной версии — ключ с сайта DralaRex (сейчас — бесплатный ранний доступ) или подключение к центру отчётов.";

        return null;
    }

    /// <summary>
    /// Какие из заданий, перечисленных в порядке создания, выполняются: первые
    /// <see cref="MaxJobs"/> включённых из тех, что укладываются в бесплатную
    /// редакцию. Остальные не удаляются и не выключаются, а не выполняются.
    /// </summary>
    public static IReadOnlySet<Guid> RunnableJobs(IEnumerable<BackupJob> jobsInCreationOrder)
        => jobsInCreationOrder
            .Where(job => job.Enabled && Problem(job) is null)
            .Take(MaxJobs)
            .Select(job => job.Id)
            .ToHashSet();

    /// <summary>
    /// Почему задание нельзя сохранить в бесплатной редакции: оно само выходит за её пределы,
    /// или оно включено, а все места для включённых заданий уже заняты. Null — сохранить можно.
    /// </summary>
    /// <param name="job">Задание, которое сохраняют.</param>
    /// <param name="others">Остальные задания.</param>
    public static string? SaveProblem(BackupJob job, IEnumerable<BackupJob> others)
    {
        var problem = Problem(job);
        if (problem is not null) return problem;

        if (!job.Enabled) return null;

        var placed = others
            .Where(other => other.Id != job.Id && other.Enabled && Problem(other) is null)
            .ToList();
        if (placed.Count >= MaxJobs)
            return $"В бесплатной редакции работают {MaxJobs} включённых простых задания, а заняты все: "
                + $"{string.Join(", ", placed.Take(MaxJobs).Select(other => "«" + other.Name + "»"))}. "
                + "Выключите одно из них или откройте полную версию — ключ с сайта DralaRex (сейчас — бесплатный ранний доступ) или подключение к центру отчётов.";

        return null;
    }

    /// <summary>Сообщение о задании, которое не попало в число выполняемых.
    /// <paramref name="runningNames"/> — имена выполняемых заданий, если их надо назвать, или null.</summary>
    public static string OverLimit(string jobName, IEnumerable<string>? runningNames = null)
        => $"Задание «{jobName}» не выполняется: в бесплатной редакции работают первые {MaxJobs} "
            + $"включённых простых задания"
            + (runningNames is null ? "" : " (" + string.Join(", ", runningNames.Select(name => "«" + name + "»")) + ")")
            + ". Полная версия — ключ с сайта DralaRex (сейчас — бесплатный ранний доступ) или подключение к центру отчётов.";

    private static string StorageName(StorageKind kind) => kind switch
    {
        StorageKind.Ftp => "FTP",
        StorageKind.Ftps => "FTPS",
        StorageKind.Sftp => "SFTP",
        StorageKind.S3 => "S3",
        StorageKind.WebDav => "WebDAV",
        StorageKind.HubDirect => "«центр напрямую»",
        _ => kind.ToString(),
    };
}
