/*
 * Immutable record of I/O and verification tuning options, each with a built-in default.
 */
#nullable enable
namespace BackupManager.Core.Model;

public sealed record PerformanceSettings
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, one mebibyte.
    /// </summary>
    public int IoBufferBytes { get; init; } = 1024 * 1024;
    public bool FullArchiveVerification { get; init; }
    public bool BackgroundPriority { get; init; } = true;

    public static readonly PerformanceSettings Default = new();
}
