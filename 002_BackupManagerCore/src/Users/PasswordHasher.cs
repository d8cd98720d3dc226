/*
 * Derives password hashes with PBKDF2-HMAC-SHA256 at 100,000 iterations and a fresh random 16-byte
 * salt, and returns both as Base64: the 32-byte key becomes 44 characters and the salt 24.
 */
using System.Security.Cryptography;

namespace BackupManager.Core.Users;

public static class PasswordHasher
{
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;
    private const int SaltSizeBytes = 16;
    private const int KeySizeBytes = 32;
    private const int Iterations = 100_000;

    public static (string Hash, string Salt) Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);

        var key = Rfc2898DeriveBytes.Pbkdf2(
            password ?? string.Empty,
            salt,
            Iterations,
            Algorithm,
            KeySizeBytes);

        return (Convert.ToBase64String(key), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// The key length comes from the stored hash, so a 32-byte hash is checked against a 32-byte
    /// derivation. Malformed Base64 or a null hash or salt is caught and returns false.
    /// FixedTimeEquals takes the same time no matter where the bytes differ.
    /// </summary>
    public static bool Verify(string password, string hash, string salt)
    {
        try
        {
            var saltBytes = Convert.FromBase64String(salt);
            var expected = Convert.FromBase64String(hash);

            var computed = Rfc2898DeriveBytes.Pbkdf2(
                password ?? string.Empty,
                saltBytes,
                Iterations,
                Algorithm,
                expected.Length);

            return CryptographicOperations.FixedTimeEquals(expected, computed);
        }
        catch
        {
            return false;
        }
    }
}
