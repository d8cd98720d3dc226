/*
 * Keeps one JSON marker file holding a license key and the server status last reported for it, so
 * a suspension can be applied offline. GetFor returns the status only for a matching key. It
 * treats a missing file or any read or parse error as no marker. Set overwrites any earlier
 * marker.
 */
using System.Text.Json;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Licensing;

/// Sunucudan gelen son lisans durumunu (ör. Suspended/Deleted) lisans anahtarıyla birlikte
/// yerelde saklar; böylece çevrimdışı değerlendirmede de askı/silme durumu uygulanabilir.
public static class RemoteLicenseBlock
{
    private static string FilePath => Path.Combine(AppPaths.Root, "license.remote");

    /// İşaret varsa ve anahtarı eşleşiyorsa kayıtlı sunucu durumunu döndürür, yoksa null.
    public static string? GetFor(string? licenseKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || !File.Exists(FilePath))
            {
                return null;
            }

            Marker? marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(FilePath));
            // Keys are compared ignoring case, and a marker for another license returns null.
            return marker is not null && string.Equals(marker.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase)
                ? marker.Status
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only one marker is kept, so setting a new key replaces the old one.
    /// </summary>
    public static void Set(string licenseKey, string status)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            var marker = new Marker { LicenseKey = licenseKey, Status = status, SetUtc = DateTime.UtcNow };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(marker));
        }
        catch
        {
            // Yazılamazsa (ör. izin) yalnız bu yerel önbellek kaydı kaçar.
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

    /// <summary>
    /// Serialized shape of the marker file.
    /// </summary>
    private sealed class Marker
    {
        public string LicenseKey { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime SetUtc { get; set; }
    }
}
