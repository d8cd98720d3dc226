/*
 * Status strings for a backup job; an error status carries robocopy's exit code after a colon, so
 * Error(16) yields "Error:16".
 */
namespace BackupManager.Core.Models;

public static class JobStatus
{
    public const string Ready = "Ready";
    public const string Running = "Running";
    public const string Paused = "Paused";
    public const string Success = "Success";
    public const string Cancelled = "Cancelled";
    public const string ErrorPrefix = "Error";

    /// <summary>
    /// Callers can tell error statuses apart by the ErrorPrefix before the colon.
    /// </summary>
    public static string Error(int exitCode) => $"{ErrorPrefix}:{exitCode}";
}
