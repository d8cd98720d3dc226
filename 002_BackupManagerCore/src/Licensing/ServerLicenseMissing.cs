/*
 * Stores, as plain text in one file, the key of a license the server no longer knows.
 * LicenseService checks it to downgrade a Valid result to ServerUnknown. Every operation swallows
 * file errors.
 */
using BackupManager.Core.Utils;

namespace BackupManager.Core.Licensing;

/// Sunucunun kaydını artık bilmediği lisansın anahtarını yerelde saklar; böylece
/// çevrimdışı değerlendirmede de UI bu durumu ayrı bir durum/mesajla gösterebilir
/// (bkz. LicenseService.ApplyServerMissing).
public static class ServerLicenseMissing
{
    private static string FilePath => Path.Combine(AppPaths.Root, "license.server-missing");

    public static bool IsSetFor(string? licenseKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || !File.Exists(FilePath))
            {
                return false;
            }

            // The file content is trimmed and compared to the given key ignoring case.
            return string.Equals(File.ReadAllText(FilePath).Trim(), licenseKey, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void Set(string? licenseKey)
    {
        try
        {
            // A blank key writes nothing and leaves any existing marker unchanged.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return;
            }

            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, licenseKey.Trim());
        }
        catch
        {
            // Yazılamazsa (ör. izin) yalnız UI'daki "sunucu kaydı yok" uyarısı atlanır.
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
        }
    }
}
