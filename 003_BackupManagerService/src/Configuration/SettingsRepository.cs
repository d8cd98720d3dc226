using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core.Model;

namespace BackupManager.Infrastructure.Configuration;

/// <summary>Настройки службы.</summary>
public interface ISettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken ct);

    Task SaveAsync(AppSettings settings, CancellationToken ct);
}

/// <summary>
/// Настройки в JSON-файле. Нет файла — настройки по умолчанию; нет раздела в файле — этот раздел по
/// умолчанию (каждый раздел записи инициализирован своим Default).
/// </summary>
public sealed class JsonSettingsRepository(string filePath) : ISettingsRepository
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<AppSettings> GetAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try { return Read(filePath); }
        finally { _lock.Release(); }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temp = filePath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(settings, Json), ct);
            File.Move(temp, filePath, overwrite: true);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Чтение без блокировки — для регистрации служб до запуска хоста.</summary>
    public static AppSettings Read(string filePath) => File.Exists(filePath)
        ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(filePath), Json) ?? AppSettings.Default
        : AppSettings.Default;
}
