/*
 * Resolves the application's fixed data paths under a BackupManager folder in the machine-wide
 * common application data directory, recomputed on every read.
 */
namespace BackupManager.Core.Utils;

public static class AppPaths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupManager");
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string History => Path.Combine(Root, "history.json");
    public static string Logs => Path.Combine(Root, "Logs");
    public static string Backups => Path.Combine(Root, "Backups");
}
