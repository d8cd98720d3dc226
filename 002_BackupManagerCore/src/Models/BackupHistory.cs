namespace BackupManager.Core.Models;

/// <summary>One finished run of a job, as the history keeps it.</summary>
public sealed class BackupHistory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool Scheduled { get; set; }
    /// <summary>JobStatus text: Success, Cancelled or Error:code.</summary>
    public string Status { get; set; } = "";
    public int ExitCode { get; set; }
    public string? Message { get; set; }
}
