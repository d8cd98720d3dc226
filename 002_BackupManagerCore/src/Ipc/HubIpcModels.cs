/*
 * Immutable records that describe backup jobs and running operations for inter-process messages.
 * JobSummary holds one job's schedule, last result, health and storage targets, and derives the
 * name shown in lists. ActiveOperationInfo holds the progress of an operation that is underway.
 */
using System;
using System.Collections.Generic;
using BackupManager.Core.Model;

namespace BackupManager.Core.Ipc;

public sealed record JobSummary
{
    public required Guid JobId { get; init; }
    public required string Name { get; init; }
    public required bool Enabled { get; init; }
    public string? ClientName { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? NextRunUtc { get; init; }
    public BackupStatus? LastStatus { get; init; }
    public required JobHealthState Health { get; init; }
    public string? HealthReason { get; init; }
    public bool IsRunning { get; init; }
    public long LastArchiveSizeBytes { get; init; }
    public string? LastArchiveFileName { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers get an empty list rather than null when no storages
    /// are set.
    /// </summary>
    public IReadOnlyList<string> Storages { get; init; } = Array.Empty<string>();
    public string? DatabaseServer { get; init; }
    public bool ManagedByHub { get; init; }
    /// <summary>
    /// The suffix is appended only when both ManagedByHub and HubJobsFeature.Enabled are true; a
    /// hub-managed job with the feature off shows its plain Name.
    /// </summary>
    public string ListName => ManagedByHub && HubJobsFeature.Enabled
        ? Name + "  · из центра"
        : Name;
}

/// <summary>
/// Агент: снимок активной операции для гибернации — чтобы хаб восстановил прогресс-карточку
/// без опроса <c>operation.get</c> по одному. Смысл полей = <see cref="OperationProgress"/> +
/// JobId/Kind/Attempt; Started не дублируется (он восстанавливается из LastAttemptUtc профиля).
/// </summary>
public sealed record ActiveOperationInfo
{
    public required Guid OperationId { get; init; }
    public required ActiveOperationKind Kind { get; init; }
    public Guid? JobId { get; init; }
    public required string Title { get; init; }
    public required string PhaseText { get; init; }
    /// <summary>
    /// Stays null when no progress fraction is known, separate from the file and byte counters.
    /// </summary>
    public double? Fraction { get; init; }
    public long FilesProcessed { get; init; }
    public long TotalFiles { get; init; }
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
    public string? CurrentFile { get; init; }
    /// <summary>
    /// Starts at 1 when the sender does not set it.
    /// </summary>
    public int Attempt { get; init; } = 1;
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();
}
