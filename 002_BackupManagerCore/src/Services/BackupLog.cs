/*
 * Appends timestamped lines to a shared log file and swallows any I/O failure, so a call can never
 * throw.
 */
using System.IO;

namespace BackupManager.Core.Services;

// Crash/error log kept under %ProgramData%\BackupManager\logs.
public static class BackupLog
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BackupManager", "logs", "backup.log");

    public static void Append(string line)
    {
        try
        {
            // The folder is ensured on every call, so a deleted log folder is recreated before the
            // next write.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never crash the app.
        }
    }
}
