/*
 * Severity and source enums for logging. AppLogLevel and DesktopLogSource use explicit numbers, so
 * their stored values stay fixed.
 */
namespace BackupManager.Core.Logging;

/// <summary>Structured log severity.</summary>
public enum AppLogLevel
{
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
}

public enum DesktopLogSource
{
    Desktop = 4,
    DesktopService = 5,
}

public enum LogLevel { Debug, Info, Warn, Error, Critical }
