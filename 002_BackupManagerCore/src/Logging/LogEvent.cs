/*
 * A flat record for one log event, with string level and source defaults and an optional JSON
 * payload.
 */
namespace BackupManager.Core.Logging;

public sealed class LogEvent
{
    /// <summary>
    /// Stamped in UTC at construction unless the caller sets it.
    /// </summary>
    public DateTime OccurredUtc { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "Desktop";
    public string Level { get; set; } = "Information";
    public string Category { get; set; } = "desktop";
    public string EventCode { get; set; } = "desktop.log";
    public string Message { get; set; } = string.Empty;
    public string MessageFa { get; set; } = string.Empty;
    public string? CorrelationId { get; set; }
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? StackTrace { get; set; }
    public string? DataJson { get; set; }
}
