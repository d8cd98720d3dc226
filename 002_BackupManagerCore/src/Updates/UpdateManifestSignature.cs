using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Updates;

/// <summary>
/// Подпись манифеста обновления: ECDSA P-256 с SHA-256 поверх строки <c>payload</c> ровно как есть,
/// в UTF-8; подпись — base64 от r||s.
/// </summary>
public static class UpdateManifestSignature
{
    /// <summary>Какой из доверенных ключей подписал манифест; ни один — <see langword="null"/>.</summary>
    public static string? FindSigner(UpdateManifestFile file, UpdateTrust trust)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(file.Signature ?? string.Empty); }
        catch (FormatException) { return null; }
        var signed = Encoding.UTF8.GetBytes(file.Payload ?? string.Empty);

        foreach (var vendorKey in trust.Keys)
        {
            using var key = ECDsa.Create();
            try { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(vendorKey.PublicKey), out _); }
            catch (Exception exception) when (exception is FormatException or CryptographicException) { continue; }
            if (key.VerifyData(signed, signature, HashAlgorithmName.SHA256))
                return vendorKey.Id;
        }
        return null;
    }
}
