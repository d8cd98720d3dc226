namespace BackupManager.Core.Abstractions;

/// <summary>Secrets kept apart from the settings: passwords, connection codes, private keys.</summary>
public interface ISecretStore
{
    Task<string?> GetAsync(string secretId, CancellationToken ct);

    Task SetAsync(string secretId, string value, CancellationToken ct);

    Task DeleteAsync(string secretId, CancellationToken ct);
}
