/*
 * Computes how much of the ten-day window after expiry remains, clamped at zero.
 */
namespace BackupManager.Core.Licensing;

/// Süresi biten lisans için hatırlatma penceresi: yedekleme bu kadar süre daha çalışır.
public static class LicenseGrace
{
    public static readonly TimeSpan Duration = TimeSpan.FromDays(10);

    /// Kalan pencere; pencere geçildiyse sıfır.
    public static TimeSpan Remaining(DateTime expiryUtc, DateTime trustedUtcNow)
    {
        // A license that expired three days ago gives seven days. One that expired twelve days ago
        // gives a negative span, which is returned as zero.
        TimeSpan remaining = expiryUtc + Duration - trustedUtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
