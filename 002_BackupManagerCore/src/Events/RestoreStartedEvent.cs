using System;

namespace BackupManager.Core.Events;

/// <summary>
/// Контрактное восстановление началось: идентификатор операции, архив, куда
/// пойдёт распаковка. Отдельный факт от финиша — для возможного будущего
/// отчёта и отладки.
/// </summary>
public sealed record RestoreStartedEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.RestoreStarted;

    /// <summary>Идентификатор контрактной операции; сверяется в <see cref="RestoreSucceededEvent"/>.</summary>
    public required Guid RestoreId { get; init; }

    /// <summary>Имя файла архива без пути — уже вне локального хранения (guideline).</summary>
    public required string ArchiveFileName { get; init; }

    /// <summary>Каталог назначения, куда будут распакованы файлы.</summary>
    public required string DestinationPath { get; init; }
}

/// <summary>
/// Контрактное восстановление успешно завершилось: счётчики
/// восстановленных/пропущенных/перезаписанных файлов.
/// </summary>
/// <remarks>
/// <see cref="RestoreSucceededEvent" /> намеренно названо не
/// «Completed»: с тем же <see cref="RestoreId" /> оно становится финальным
/// событием успешного цикла.
/// </remarks>
public sealed record RestoreSucceededEvent : NotificationEvent
{
    /// <inheritdoc />
    public override NotificationKind Kind => NotificationKind.RestoreSucceeded;

    /// <summary>Идентификатор контрактной операции — тот же, что у <see cref="RestoreStartedEvent" />.</summary>
    public required Guid RestoreId { get; init; }

    /// <summary>Имя файла архива без пути.</summary>
    public required string ArchiveFileName { get; init; }

    /// <summary>Каталог назначения, куда архив был распакован.</summary>
    public required string DestinationPath { get; init; }

    /// <summary>Сколько файлов создано/перезаписано при распаковке.</summary>
    public required long FilesRestored { get; init; }

    /// <summary>Сколько файлов пропущено при распаковке.</summary>
    public long FilesSkipped { get; init; }

    /// <summary>
    /// Сколько файлов было перезаписано при распаковке.
    /// </summary>
    public long FilesOverwritten { get; init; }

    /// <summary>Длительность операции.</summary>
    public required TimeSpan Duration { get; init; }
}
