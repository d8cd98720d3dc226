/*
 * Immutable record of logging options; any property left unset keeps its initializer default.
 */
#nullable enable
namespace BackupManager.Core.Model;

public sealed record LoggingSettings
{
    public string MinimumLevel { get; init; } = "Information";
    public int RetainedDays { get; init; } = 30;
    public int MaxTotalSizeMegabytes { get; init; } = 256;

    /// <summary>
    /// Shared instance holding every default value.
    /// </summary>
    public static readonly LoggingSettings Default = new();
}
