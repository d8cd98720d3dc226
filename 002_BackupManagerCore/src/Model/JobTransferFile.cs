namespace BackupManager.Core.Model;

/// <summary>
/// Файл переноса заданий между компьютерами.
/// </summary>
public sealed record JobTransferFile
{
    /// <summary>
    /// Текущая версия файла переноса.
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// Версия до общей страницы учётных записей и с одним паролем сетевой папки.
    /// </summary>
    public const int MultiStorageVersion = 2;

    /// <summary>
    /// Версия до разделения задания и пароля между компьютерами.
    /// </summary>
    public const int SingleStorageVersion = 1;

    /// <summary>
    /// Версия формата.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Время создания пакета.
    /// </summary>
    public DateTimeOffset ExportedAtUtc { get; init; }

    /// <summary>
    /// Переносимые задания и файловые общие папки, от которых они зависят.
    /// </summary>
    public IReadOnlyList<JobTransferEntry> Jobs { get; init; } = [];
}
