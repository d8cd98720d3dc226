/*
 * Supplies the current UTC time used for expiry checks and reports whether the system clock looks
 * rolled back. Once ApplyServerTime records a server time, GetTrustedUtcNow uses that time plus
 * Stopwatch elapsed time and uses the wall clock only to detect rollback. Before that, it uses the
 * later of the wall clock and an encrypted anchor file, then writes the result back so the anchor
 * only moves forward. ServerSync guards the server time and its Stopwatch stamp, which must be set
 * together.
 */
using System.Diagnostics;
using System.Globalization;
using BackupManager.Core.Security;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Licensing;

/// Lisans bitiş tarihi sistem saati geri alınarak atlatılamasın diye güvenilir UTC sağlar.
/// Sunucudan alınan saat varsa ona geçen süre eklenir; yoksa bilinen son değeri tutan
/// şifreli bir işaret dosyasına başvurulur. Dosya okunamaz/yazılamazsa sessizce geçilir.
public static class LicenseTimeGuard
{
    /// Bu kadarlık bir sapma (NTP senkronu vb.) geri alma sayılmaz.
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(15);

    private static readonly object ServerSync = new();

    private const string DateFormat = "O";
    private static DateTime? _serverUtcAtSync;
    private static long _stopwatchAtSync;

    /// Sunucu saati kaydedilmiş mi.
    public static bool HasServerTime
    {
        get
        {
            lock (ServerSync)
            {
                return _serverUtcAtSync.HasValue;
            }
        }
    }

    /// Sunucudan dönen UTC'yi, monotonic Stopwatch zaman damgasıyla birlikte sonraki süre
    /// hesapları için kaydeder ve işaret dosyasına yazar.
    public static void ApplyServerTime(DateTime serverUtc)
    {
        serverUtc = DateTime.SpecifyKind(serverUtc.ToUniversalTime(), DateTimeKind.Utc);
        lock (ServerSync)
        {
            _serverUtcAtSync = serverUtc;
            // The Stopwatch stamp pairs with the server time, so later reads add monotonic elapsed
            // time that wall-clock changes do not affect.
            _stopwatchAtSync = Stopwatch.GetTimestamp();
        }

        try
        {
            WriteAnchor(serverUtc);
        }
        catch
        {
        }
    }

    private static string AnchorFilePath => Path.Combine(AppPaths.Root, "time.anchor");

    /// Güvenilir UTC şimdi ve saat geri alma tespitini döndürür. Sunucu saati kaydedildiyse
    /// ona o andan beri geçen süre eklenir; yoksa sistem saati ile işaret dosyasındaki son
    /// bilinen değerden büyük olanı kullanılır.
    public static (DateTime NowUtc, bool RolledBack) GetTrustedUtcNow()
    {
        DateTime utcNow = System.DateTime.UtcNow;

        lock (ServerSync)
        {
            if (_serverUtcAtSync is { } serverUtc)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(_stopwatchAtSync);
                DateTime refreshed = serverUtc + elapsed;
                // Both directions count here: a system clock more than 15 minutes ahead of or
                // behind the server-based time is flagged.
                bool rolled = (utcNow - refreshed).Duration() > RollbackTolerance;
                try
                {
                    WriteAnchor(refreshed);
                }
                catch
                {
                }

                return (refreshed, rolled);
            }
        }

        DateTime? lastKnownUtc;
        try
        {
            lastKnownUtc = ReadAnchor();
        }
        catch
        {
            lastKnownUtc = null;
        }

        // With the anchor at 12:00, a clock reading 11:50 is within tolerance and not flagged, yet
        // the time used is still 12:00. A clock reading 11:30 is flagged.
        bool rolledBack = lastKnownUtc.HasValue && utcNow < lastKnownUtc.Value - RollbackTolerance;
        DateTime trustedUtc = lastKnownUtc.HasValue && lastKnownUtc.Value > utcNow
            ? lastKnownUtc.Value
            : utcNow;

        try
        {
            // Writing back the trusted value means the anchor never moves backwards on this path.
            WriteAnchor(trustedUtc);
        }
        catch
        {
        }

        return (trustedUtc, rolledBack);
    }

    private static DateTime? ReadAnchor()
    {
        if (!File.Exists(AnchorFilePath))
        {
            return null;
        }

        string value = File.ReadAllText(AnchorFilePath);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string plain = SecretProtector.Unprotect(value);
        if (string.IsNullOrWhiteSpace(plain))
        {
            return null;
        }

        // RoundtripKind restores the Utc kind written by the O format.
        return DateTime.Parse(plain, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    private static void WriteAnchor(DateTime utcValue)
    {
        Directory.CreateDirectory(AppPaths.Root);
        string plain = utcValue.ToString(DateFormat, CultureInfo.InvariantCulture);
        string protectedValue = SecretProtector.Protect(plain);
        File.WriteAllText(AnchorFilePath, protectedValue);
    }
}
