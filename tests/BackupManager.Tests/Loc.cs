/*
 * Test stand-in for the desktop app's Loc, which reads the WPF resources: it returns the key, so the
 * app's AppState and ActivityLogParser run here from their own source files.
 */
namespace BackupManager;

public static class Loc
{
    public static string T(string key) => key;
}
