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

/// <summary>
/// Static log for core classes built outside dependency injection; the service points
/// <see cref="Logger"/> at its own log.
/// </summary>
public static class AppLogger
{
    public static Microsoft.Extensions.Logging.ILogger Logger { get; set; } = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    public static void Info(string message) => Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, "{Message}", message);

    public static void Error(string message, Exception exception) => Microsoft.Extensions.Logging.LoggerExtensions.LogError(Logger, exception, "{Message}", message);
}
