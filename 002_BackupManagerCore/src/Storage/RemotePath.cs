using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Core.Storage;

/// <summary>Единая работа с путями внутри удалённого хранилища (POSIX-стиль с прямыми слешами).</summary>
public static class RemotePath
{
    /// <summary>Нормализует путь: прямые слеши, ровно один ведущий слеш, без завершающего слеша.</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/";
        var p = path.Replace('\\', '/');
        var parts = new List<string>();
        foreach (var segment in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            if (segment == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(segment);
        }
        return parts.Count == 0 ? "/" : "/" + string.Join('/', parts);
    }

    /// <summary>Соединяет части пути в единый нормализованный путь.</summary>
    public static string Combine(string basePath, params string[] parts)
    {
        var result = Normalize(basePath);
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            result = result == "/" ? "/" + part.Replace('\\', '/').Trim('/') : result + "/" + part.Replace('\\', '/').Trim('/');
        }
        return Normalize(result);
    }

    /// <summary>Возвращает имя файла (последний сегмент пути).</summary>
    public static string GetFileName(string path)
    {
        var p = Normalize(path);
        var index = p.LastIndexOf('/');
        return index >= 0 ? p[(index + 1)..] : p;
    }

    /// <summary>Возвращает путь родительского каталога.</summary>
    public static string GetParent(string path)
    {
        var p = Normalize(path);
        var index = p.LastIndexOf('/');
        return index > 0 ? p[..index] : "/";
    }

    /// <summary>Проверяет, что путь находится внутри корня (или равен ему).</summary>
    public static bool IsInside(string root, string path)
    {
        var r = Normalize(root);
        var p = Normalize(path);
        if (r == "/") return true;
        return p.Equals(r, StringComparison.Ordinal) || p.StartsWith(r + "/", StringComparison.Ordinal);
    }

    /// <summary>Требует, чтобы путь был внутри корня; иначе — исключение категории «конфигурация».</summary>
    public static string EnsureInside(string root, string path, string operation)
    {
        var normalized = Normalize(path);
        if (!IsInside(root, normalized))
        {
            throw new StorageException(ErrorCategory.Configuration,
                "Операция над удалённым хранилищем отклонена: путь выходит за пределы настроенного каталога резервных копий.",
                $"Операция «{operation}»: путь «{normalized}» находится вне корня «{Normalize(root)}».");
        }
        return normalized;
    }

    /// <summary>Подкаталог задания в удалённом хранилище по имени папки.</summary>
    public static string GetJobDirectory(string root, string folderName)
        => Combine(root, folderName);

    /// <summary>Старое имя подкаталога задания (по GUID).</summary>
    public static string GetLegacyJobDirectory(string root, Guid jobId)
        => Combine(root, jobId.ToString("D"));
}
