namespace BackupManager.Core.Notifications;

/// <summary>One substitutable token in a notification message.</summary>
public record PlaceholderInfo(string Token, string Description, string Category);
