/*
 * Reset request whose login and new password must be set in the initializer, with an optional
 * recovery code, reset key and administrator flag.
 */
namespace BackupManager.Core.Ipc;

public sealed record PasswordResetRequest {
    public required string Login { get; init; }
    public required string NewPassword { get; init; }
    public string? RecoveryCode { get; init; }
    public string? ResetKey { get; init; }
    public bool ByWindowsAdministrator { get; init; }
}
