namespace BackupManager.Core.Ipc;

/// <summary>
/// Управляет ли Центр заданиями этой машины: следует за
/// <see cref="Model.ReportingSettings.AllowHubJobManagement"/> (по умолчанию выключено), задаётся из настроек при старте.
/// </summary>
public static class HubJobsFeature
{
    public static bool Enabled { get; set; }
}
