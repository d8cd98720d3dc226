/*
 * An empty internal class with no members or behavior.
 */
namespace BackupManager.Core.Logging;

internal class LogEntry
{
}
