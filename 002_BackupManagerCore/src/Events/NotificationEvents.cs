/*
 * Notification records for a failed restore, a cancelled restore and a service error; each one
 * fixes its own Kind, and the service error also overrides the deduplication key.
 */
using System;
using BackupManager.Core.Model;

namespace BackupManager.Core.Events;

public sealed record RestoreFailedEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreFailed;

    public required Guid RestoreId { get; init; }

    public required string ArchiveFileName { get; init; }

    public required ErrorCategory Category { get; init; }

    public required string Reason { get; init; }
}

public sealed record RestoreCancelledEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.RestoreCancelled;

    public required Guid RestoreId { get; init; }

    public required string ArchiveFileName { get; init; }
}

public sealed record ServiceErrorEvent : NotificationEvent
{
    public override NotificationKind Kind => NotificationKind.ServiceError;

    /// <summary>
    /// Only Component forms the key, so errors that differ only in Reason share one key; for
    /// example, Component "Storage" gives "service-error:Storage".
    /// </summary>
    public required string Component { get; init; }

    public required string Reason { get; init; }

    /// <summary>
    /// Ошибки службы одного компонента дедуплицируются по общему ключу.
    /// </summary>
    public override string DeduplicationKey => $"service-error:{Component}";
}
