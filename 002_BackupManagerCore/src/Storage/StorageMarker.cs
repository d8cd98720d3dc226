using System.Globalization;
using System.Text;
using BackupManager.Core.Model;

namespace BackupManager.Core.Storage;

/// <summary>
/// Пометка хранилища: файл <c>.dralarex-storage</c> в подкаталоге задания — по GUID внутри файла программа
/// узнаёт своё хозяйство. Формат: заголовок, GUID задания в hex без дефисов и необязательная строка
/// <c>volume=N</c> с ёмкостью тома в байтах. Файл без строки ёмкости тоже разбирается.
/// </summary>
public static class StorageMarker
{
    /// <summary>Имя файла пометки.</summary>
    public const string FileName = ".dralarex-storage";
    private const string Header = "dralarex-storage-v1";
    /// <summary>Потолок размера файла: только своя, короткая пометка — чужой огромный файл не читается.</summary>
    public const int MaxBytes = 1024;
    /// <summary>Допуск сравнения ёмкостей по пометкам — метры файловых систем округляют по-разному.</summary>
    public const double VolumeTolerance = 0.005;

    private const string VolumePrefix = "volume=";

    /// <summary>Собирает содержимое пометки: заголовок, GUID, и при известной ёмкости — строка <c>volume=N</c>.</summary>
    public static byte[] Build(string id, long? volumeBytes = null)
    {
        var text = volumeBytes is > 0
            ? $"{Header}\n{id}\n{VolumePrefix}{volumeBytes.Value.ToString(CultureInfo.InvariantCulture)}\n"
            : $"{Header}\n{id}\n";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Разбирает содержимое пометки, возвращает GUID задания (в hex без дефисов) или null.</summary>
    public static string? Parse(ReadOnlySpan<byte> content) => ParseInfo(content)?.Id;

    /// <summary>
    /// Разбирает содержимое пометки: GUID и (если записана) ёмкость тома в байтах. Незнакомая, пустая,
    /// слишком длинная или битая пометка — null.
    /// </summary>
    public static MarkerInfo? ParseInfo(ReadOnlySpan<byte> content)
    {
        if (content.Length > MaxBytes || content.Length == 0) return null;
        var text = Encoding.UTF8.GetString(content);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 2 || lines[0] != Header) return null;
        if (!Guid.TryParseExact(lines[1], "N", out var guid)) return null;

        long? volume = null;
        // Строки с третьей — «ключ=значение», пока только volume; неизвестный ключ игнорируется.
        foreach (var line in lines.Skip(2))
        {
            if (line.StartsWith(VolumePrefix, StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(VolumePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes)
                && bytes > 0)
                volume = bytes;
        }

        return new MarkerInfo(guid.ToString("N"), volume);
    }

    /// <summary>
    /// Ёмкости одного тома по пометкам совпадают в пределах <see cref="VolumeTolerance"/> (0,5%). Любая из ёмкостей
    /// неизвестна или не положительна — ёмкости считаются совместимыми.
    /// </summary>
    public static bool VolumesCompatible(long? a, long? b)
    {
        if (a is not { } x || x <= 0 || b is not { } y || y <= 0) return true;
        return Math.Abs(x - y) <= Math.Max(x, y) * VolumeTolerance;
    }

    /// <summary>Новый GUID для пометки хранилища (hex без дефисов, 32 символа).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Точка «хозяйства»: учётная запись с корнем «/», путь папки внутри неё и глубина, выше которой
    /// пометки не ищутся. FTP, FTPS, SFTP и WebDAV — корень учётки, путь — папка из параметров;
    /// «Сетевая папка» — узел «\\машина\ресурс», остальные сегменты узла переходят в путь.
    /// Прочие виды хранилищ — null.
    /// </summary>
    public static (StorageTarget Account, string Root, int Depth)? TopOf(StorageTarget target)
        => target.Kind switch
        {
            StorageKind.Ftp or StorageKind.Ftps or StorageKind.Sftp or StorageKind.WebDav
                => (target with { RemoteRootPath = "/" },
                    RemotePath.Normalize(target.RemoteRootPath), 0),
            StorageKind.NetworkShare => SplitNetworkTop(target),
            _ => null,
        };

    /// <summary>
    /// Делит узел сетевой папки: «\\машина\ресурс\х\у» — точка из двух первых сегментов и путь «/х/у»
    /// плюс папка из параметров. Узел без ресурса («\\машина») остаётся как есть, глубина — 1.
    /// Узел не в виде «\\…» — null.
    /// </summary>
    private static (StorageTarget Account, string Root, int Depth)? SplitNetworkTop(StorageTarget target)
    {
        var host = target.Host.Trim().Replace('/', '\\').TrimEnd('\\');
        if (!host.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var segments = host.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return null;
        if (segments.Length == 1) return (target, RemotePath.Normalize(target.RemoteRootPath), 1);

        var account = target with { Host = $@"\\{segments[0]}\{segments[1]}", RemoteRootPath = "/" };
        var root = RemotePath.Combine('/' + string.Join('/', segments.Skip(2)), target.RemoteRootPath);
        return (account, root, 0);
    }

    /// <summary>
    /// Цепочка путей от папки задания вверх, включая её саму, но не выше глубины
    /// <paramref name="minDepth"/> (глубина — число сегментов пути, у корня — 0).
    /// </summary>
    public static IReadOnlyList<string> Ancestors(string jobPath, int minDepth)
    {
        var result = new List<string>();
        var path = RemotePath.Normalize(jobPath);
        while (true)
        {
            var depth = path == "/" ? 0 : path.Count(c => c == '/');
            if (depth < minDepth) break;
            result.Add(path);
            if (path == "/") break;
            path = RemotePath.GetParent(path);
        }
        return result;
    }
}
