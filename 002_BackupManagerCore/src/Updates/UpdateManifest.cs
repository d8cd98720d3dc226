using System.Collections.Generic;
using System.Text.Json.Serialization;
using BackupManager.Core.Licensing;

namespace BackupManager.Core.Updates;

/// <summary>
/// Файл манифеста обновления: подписанное содержимое <c>payload</c> и подпись <c>signature</c>.
/// </summary>
public sealed record UpdateManifestFile
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Подписанное содержимое манифеста в виде строки JSON.</summary>
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}

/// <summary>Доверенные ключи DralaRex для проверки манифеста обновлений.</summary>
public sealed record UpdateTrust(IReadOnlyList<VendorPublicKey> Keys)
{
    /// <summary>Набор ключей из <see cref="UpdateKeys.Trusted"/>.</summary>
    public static UpdateTrust DralaRex { get; } = new(UpdateKeys.Trusted);
}
