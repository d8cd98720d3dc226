namespace BackupManager.Core.Security;

/// <summary>
/// Общие сведения прямого канала между клиентом и Центром: префикс
/// маршрутов, порт по умолчанию, потолок размера файла и суффиксы имён,
/// которые клиент может записывать.
/// </summary>
public static class HubDirectProtocol
{
    /// <summary>
    /// Префикс всех маршрутов канала.
    /// </summary>
    public const string Prefix = "/direct/v1";

    /// <summary>
    /// Порт по умолчанию.
    /// </summary>
    public const int DefaultPort = 9444;

    /// <summary>
    /// Потолок размера любого файла канала в байтах: 8 МиБ.
    /// </summary>
    public const long MaxFileBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Суффиксы имён файлов, которые клиент может записывать на Центр по
    /// прямому каналу.
    /// </summary>
    public static readonly IReadOnlyList<string> ClientWritableSuffixes =
    [
        ".report.json",
        ".storage.json",
        ".request.json",
        ".jobs-state.json",
        ".uploading",
        ".tmp"
    ];
}

/// <summary>
/// Файл из листинга прямого канала: имя, полный путь и метаданные.
/// </summary>
/// <param name="Name">Имя файла без каталога.</param>
/// <param name="FullPath">Полный путь файла на Центре.</param>
/// <param name="SizeBytes">Размер файла в байтах.</param>
/// <param name="LastModifiedUtc">Время последнего изменения, UTC.</param>
public sealed record HubDirectFile(
    string Name,
    string FullPath,
    long SizeBytes,
    DateTimeOffset LastModifiedUtc);
