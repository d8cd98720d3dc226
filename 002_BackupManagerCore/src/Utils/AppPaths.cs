/*
 * Resolves the application's fixed data paths under a BackupManager folder in the machine-wide
 * common application data directory, recomputed on every read. An instance hands the same folders
 * to the service through IAppPaths.
 */
namespace BackupManager.Core.Utils;

public interface IAppPaths
{
    string DataDirectory { get; }
    string LogsDirectory { get; }
    string StateDirectory { get; }
    void EnsureCreated();
}

public class AppPaths : IAppPaths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupManager");
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string History => Path.Combine(Root, "history.json");
    public static string Logs => Path.Combine(Root, "Logs");
    public static string Backups => Path.Combine(Root, "Backups");

    public string DataDirectory => Root;
    public string LogsDirectory => Logs;
    public string StateDirectory => Path.Combine(Root, "State");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(StateDirectory);
    }
}
