namespace BackupManager.Core.Model;

using BackupManager.Core.Naming;

/// <summary>
/// Разворачивает <i>поэлементное</i> задание (например, полное резервное копирование каждой папки
/// или каждой базы) в набор самодостаточных однопунктных срезов.
/// </summary>
public static class JobItems
{
    /// <summary>Истинный вид задания: старое задание без явного вида — по наполнению, как прежде.</summary>
    public static EffectiveJobKind EffectiveKind(BackupJob job) => job.Kind switch
    {
        JobKind.Databases => EffectiveJobKind.Databases,
        JobKind.OneC => EffectiveJobKind.OneC,
        not null => EffectiveJobKind.Files,
        _ => job.Sources.Count > 0 && (job.Database is not null || job.OneC is not null)
                || job.Database is not null && job.OneC is not null ? EffectiveJobKind.Mixed
            : job.Sources.Count > 0 ? EffectiveJobKind.Files
            : job.Database is not null ? EffectiveJobKind.Databases
            : job.OneC is not null ? EffectiveJobKind.OneC
            : EffectiveJobKind.Files,
    };

    /// <summary>
    /// Можно ли запускать задание поэлементно: папки — только полный бэкап с включённым переключателем,
    /// базы и инф.базы — всегда по отдельности.
    /// </summary>
    public static bool IsPerItem(BackupJob job) => job.Kind switch
    {
        JobKind.Files => job.ArchivePerItem && job.Type == BackupType.Full,
        JobKind.Databases or JobKind.OneC => true,
        _ => false,
    };

    /// <summary>
    /// Однопунктные срезы задания: для целого задания — само задание под одним именем, для
    /// поэлементного — по пункту на папку / базу / инф.базу с её собственным ключом.
    /// </summary>
    public static IReadOnlyList<JobItem> Of(BackupJob job)
    {
        if (!IsPerItem(job)) return [new JobItem(string.Empty, job)];
        return job.Kind switch
        {
            JobKind.Databases => ForDatabases(job, job.Database?.Databases ?? []),
            JobKind.OneC => Unique(OneCItems(job)),
            _ => Unique(job.Sources.Select(s => (FolderName(s.Path), job with
            {
                Sources = [s],
                Database = null,
                OneC = null,
            }))),
        };
    }

    /// <summary><b>Каждая</b> инф.база — элемент задания: все базы пользователя при «поэлементной»
    /// выгрузке архивируются отдельно, каждая под своим ключом.</summary>
    private static IEnumerable<(string Name, BackupJob Job)> OneCItems(BackupJob job)
    {
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var @base in job.OneC?.Bases ?? [])
        {
            var files = @base.FileFolder is { } f
                ? job.Sources.Where(s => SamePath(s.Path, f)).ToList()
                : [];
            files.ForEach(s => done.Add(s.Path));
            yield return (@base.Name, job with
            {
                Sources = files,
                OneC = job.OneC! with { Bases = [@base] },
                Database = null,
            });
        }
        foreach (var source in job.Sources.Where(s => !done.Contains(s.Path)))
            yield return (FolderName(source.Path), job with
            {
                Sources = [source],
                Database = null,
                OneC = null,
            });
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Срезы выбранных баз задания.</summary>
    public static IReadOnlyList<JobItem> ForDatabases(BackupJob job, IReadOnlyList<string> databases) =>
        job.Database is null
            ? []
            : Unique(databases.Select(d => (d, job with
            {
                Sources = [],
                OneC = null,
                Database = job.Database with { Databases = [d] },
            })));

    /// <summary>Имя папки — по её последнему компоненту пути.</summary>
    public static string FolderName(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var name = trimmed[(trimmed.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.Length > 0 ? name : trimmed.TrimEnd(':');
    }

    private static IReadOnlyList<JobItem> Unique(IEnumerable<(string Name, BackupJob Job)> items)
    {
        var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<JobItem>();
        foreach (var (name, job) in items)
        {
            var safe = ArchiveNaming.SanitizeItemName(name);
            var count = used.TryGetValue(safe, out var n) ? n + 1 : 1;
            used[safe] = count;
            result.Add(new JobItem(count == 1 ? name : $"{name} ({count})", job));
        }
        return result;
    }
}
