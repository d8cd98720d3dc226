namespace BackupManager.Core.Ipc;

/// <summary>
/// Outcome of a password reset, carrying the recovery code to show the user.
/// </summary>
public sealed record PasswordResetResult(bool Succeeded, string Message, string RecoveryCode);
