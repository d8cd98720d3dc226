namespace BackupManager.Core.Naming;

/// <summary>Имена файлов, безопасные на любом диске и в любом хранилище.</summary>
public static class ArchiveNaming
{
    /// <summary>Имя задания или машины для файла: запрещённые в именах знаки и пробелы — «_».</summary>
    public static string SanitizeJobName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(name.Trim().Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch).ToArray());
        return safe.Length == 0 ? "_" : safe;
    }
}
