/*
 * Builds backup and log-backup event codes, prefixed "service" when AppLog.CurrentSource is
 * DesktopService and "desktop" otherwise; the source is re-read on every call.
 */
namespace BackupManager.Core.Logging;

public static class LogEvents
{
    private static string Prefix =>
        AppLog.CurrentSource == DesktopLogSource.DesktopService ? "service" : "desktop";

    public static string Backup(string kind) => $"{Prefix}.backup.{kind}";
    public static string LogBackup(string kind) => $"{Prefix}.logbackup.{kind}";
}
