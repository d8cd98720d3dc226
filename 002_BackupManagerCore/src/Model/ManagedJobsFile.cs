namespace BackupManager.Core.Model;

/// <summary>
/// Каталог заданий, записывающийся на администрируемых компьютерах.
/// </summary>
public sealed record ManagedJobsFile
{
    /// <summary>
    /// Постоянное расширение файла каталога заданий.
    /// </summary>
    public const string FileExtension = ".jobs.json";

    /// <summary>
    /// Версия формата обёртки и полезной нагрузки.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Подписываемая JSON-нагрузка в кодировке Base64.
    /// </summary>
    public required string Payload { get; init; }

    /// <summary>
    /// Подпись полезной нагрузки в кодировке Base64.
    /// </summary>
    public required string Signature { get; init; }
}
