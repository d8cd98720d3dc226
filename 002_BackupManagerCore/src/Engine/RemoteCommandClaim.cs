namespace BackupManager.Core.Engine;

/// <summary>
/// Outcome of attempting to claim a remote command in <see cref="RemoteCommandLogStore"/>.
/// </summary>
public sealed record RemoteCommandClaim(
    bool CanRun,
    bool AlreadyCompleted = false,
    bool Success = false,
    string? Error = null);
