/*
 * Keeps secrets as a JSON dictionary from id to stored value in one file. Get and Set take the
 * same semaphore, and Set rewrites the whole file with one entry replaced. On Windows, values pass
 * through SecretProtector when written and read; elsewhere they are stored as given, and each
 * write limits the file to owner read and write.
 */
using System.Text.Json;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Security;

namespace BackupManager.Infrastructure.Configuration;

/// <summary>
/// Секреты в JSON-файле каталога состояния. В Windows значения защищены DPAPI машины
/// (<see cref="SecretProtector"/>); вне Windows DPAPI нет, и файл доступен только владельцу.
/// </summary>
public sealed class FileSecretStore(string filePath) : ISecretStore
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<string?> GetAsync(string secretId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try { return Load().TryGetValue(secretId, out var stored) ? Unprotect(stored) : null; }
        finally { _lock.Release(); }
    }

    public async Task SetAsync(string secretId, string value, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var secrets = Load();
            secrets[secretId] = Protect(value);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(secrets), ct);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// A missing file or a JSON null reads as empty, so Get returns null and the first Set creates
    /// the file.
    /// </summary>
    private Dictionary<string, string> Load() => File.Exists(filePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath)) ?? []
        : [];

    private static string Protect(string value) => OperatingSystem.IsWindows() ? SecretProtector.Protect(value) : value;

    private static string Unprotect(string value) => OperatingSystem.IsWindows() ? SecretProtector.Unprotect(value) : value;
}
