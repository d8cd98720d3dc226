/*
 * Severity and source enums for logging. AppLogLevel and DesktopLogSource use explicit numbers, so
 * their stored values stay fixed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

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

/// <summary>
/// Static log for core classes built outside dependency injection; the service points
/// <see cref="Logger"/> at its own log.
/// </summary>
public static class AppLogger
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void Info(string message) => Logger.LogInformation("{Message}", message);

    public static void Error(string message, Exception exception) => Logger.LogError(exception, "{Message}", message);
}
