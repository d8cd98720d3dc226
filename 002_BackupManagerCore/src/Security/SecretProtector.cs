/*
 * Passes a stored secret through Windows DPAPI with machine scope and keeps the result as Base64
 * text. Any account on the same machine can unprotect it, but other machines cannot.
 */
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Security;

/// <summary>
/// حفاظت password ذخیره‌شده با DPAPI (فقط روی همین دستگاه قابل رمزگشایی است).
/// </summary>
public static class SecretProtector
{
    public static string Protect(string? plainText)
    {
        // Null or empty maps to an empty string in both directions, so an unset password stays
        // empty instead of becoming ciphertext.
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var cipher = ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(cipher);
    }

    public static string Unprotect(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return string.Empty;
        var cipher = Convert.FromBase64String(cipherText);
        var bytes = ProtectedData.Unprotect(cipher, optionalEntropy: null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }
}
