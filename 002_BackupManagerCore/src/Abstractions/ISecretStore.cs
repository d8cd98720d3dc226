namespace BackupManager.Core.Abstractions;

/// <summary>Секреты отдельно от настроек: пароли, коды подключения, закрытые ключи.</summary>
public interface ISecretStore
{
    Task<string?> GetAsync(string secretId, CancellationToken ct);

    Task SetAsync(string secretId, string value, CancellationToken ct);
}
