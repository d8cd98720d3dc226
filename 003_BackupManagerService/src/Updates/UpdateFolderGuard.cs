namespace BackupManager.Infrastructure.Updates;

/// <summary>
/// Готовит папку загрузки обновлений: ссылку вместо папки убирает (установщик не должен лечь по
/// чужому пути), папку создаёт и удаляет из неё оставшиеся от прошлых загрузок установщики.
/// </summary>
public sealed class UpdateFolderGuard
{
    public string Prepare(string directory)
    {
        var info = new DirectoryInfo(directory);
        if (info.Exists && info.LinkTarget is not null)
            info.Delete();
        Directory.CreateDirectory(directory);
        foreach (var leftover in Directory.EnumerateFiles(directory, "*.exe"))
            File.Delete(leftover);
        return directory;
    }
}
