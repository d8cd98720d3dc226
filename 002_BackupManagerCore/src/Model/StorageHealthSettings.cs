/*
 * Immutable record of storage health check options, enabled by default.
 */
#nullable enable
using System;

namespace BackupManager.Core.Model;

public sealed record StorageHealthSettings
{
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Default interval is one day.
    /// </summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromHours(24);

    public static readonly StorageHealthSettings Default = new();
}
