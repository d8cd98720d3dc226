/*
 * Immutable record of default restore options; verification and timestamp preservation start on.
 */
#nullable enable
namespace BackupManager.Core.Model;

public sealed record RestoreDefaults
{
    public bool VerifyArchive { get; init; } = true;
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Overwrite { get; init; }
    public bool PreserveTimestamps { get; init; } = true;

    public static readonly RestoreDefaults Default = new();
}
