namespace BackupManager.Core.Ipc;

/// <summary>
/// Whether the hub manages this machine's jobs: follows
/// <see cref="Model.ReportingSettings.AllowHubJobManagement"/> (off by default), set from the settings at start.
/// </summary>
public static class HubJobsFeature
{
    public static bool Enabled { get; set; }
}
