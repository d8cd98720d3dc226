/*
 * Init-only record holding an administrator flag, an access source and an optional expiry time.
 */
namespace BackupManager.Core.Ipc;

public sealed record AccessInfo {
    public bool IsAdministrator { get; init; }
    public AccessSource Source { get; init; }
    public System.DateTimeOffset? ExpiresAtUtc { get; init; }
}
