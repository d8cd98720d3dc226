namespace BackupManager.Core.Model;

/// <summary>Central notification policy persisted in runtime configuration.</summary>
public sealed record NotificationSettings
{
    public static readonly NotificationSettings Default = new();

    public bool WatchdogEnabled { get; init; } = true;

    public TimeSpan ReminderInterval { get; init; } = TimeSpan.FromHours(24);
}
