/*
 * Reads, verifies and stores the desktop activation code and turns it into a LicenseCheckResult.
 * Evaluate checks in order: token shape, signature, device id, then expiry against the trusted
 * clock from LicenseTimeGuard. It produces Invalid, HardwareMismatch, Expired or Valid. GetStatus
 * loads the saved code and passes a Valid result through the suspension and server-missing
 * markers. Activate applies only the suspension marker and saves the code when the result is
 * Valid.
 */
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Utils;
using BackupManager.Licensing;

namespace BackupManager.Core.Licensing;

/// Masaüstü lisans akışı: etkinleştirme kodunu LicenseTokenService ile doğrular,
/// donanım kimliğine ve süreye göre değerlendirir.
public class LicenseService
{
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAt9TYTnikbBnGvTtuKDlT\nDjB7qjH+O5EJHpbAXUYY6omWldhzuyh/dyCe6tzIiZDJjEtSDKf2h9+Zi1szGNvE\njhS6fAeeIuiPpSR7xRJJtV3D4ZQgJXFa0K9rltRxHTAboCpVICiy3ygP1qSvXZyM\nAfiqG57XP7cucKJ7kPWV2+aWCPTY7HAXjRsQ9rQ1dFr8UUD1mSiGWkwVFkSmlnBT\nsvdGPopxVVD4M4vCKWY7cYlwUoNBowjB+lGa0GRfXmaP8d0P8cGFdfDdhWW/S5ej\nP4yhOKrkksNbmlrJBqpP1x3ddB4ZL/En7u7psWBhutPufHVaIDH7tOQwuQbn0Er9\neHxapzJmXl56qsFovQTZR25W49yHOs+Eb6c3OVLdohzt9jSQS8Hj/O7yaxTshjA7\nFSAwXn2AroMAIvm03AZCTbJ15EBZPsE1X2K3sZF1W12V4sMZdckD1gXSpVe5wabg\nvOLumfz3HCKaoBzKho8an6PzAwkdSVgr+Tzg4Afv8LRJAgMBAAE=\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Built once on first use and shared by all instances, so the PEM is parsed only when a code
    /// is first evaluated.
    /// </summary>
    private static readonly Lazy<LicenseTokenService> Verifier = new(
        () => LicenseTokenService.CreateVerifierOnly(RsaKeyProvider.LoadPublicKeyFromPem(PublicKeyPem)));

    private static string LicenseFilePath => Path.Combine(AppPaths.Root, "license.lic");

    public string CurrentHardwareId => HardwareIdProvider.GetHardwareId();

    /// <summary>
    /// Any read error yields null, the same as a missing file.
    /// </summary>
    public string? GetRawActivationCode()
    {
        try
        {
            return File.Exists(LicenseFilePath) ? File.ReadAllText(LicenseFilePath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    public LicenseCheckResult GetStatus()
    {
        if (!File.Exists(LicenseFilePath))
        {
            return new LicenseCheckResult
            {
                Status = LicenseStatus.NotActivated,
                Message = Loc.T("license.not_activated"),
            };
        }

        string activationCode;
        try
        {
            activationCode = File.ReadAllText(LicenseFilePath);
        }
        catch (Exception ex)
        {
            return new LicenseCheckResult
            {
                Status = LicenseStatus.Invalid,
                Message = Loc.F("license.file_unreadable", ex.Message),
            };
        }

        // Suspension is applied first. Once it changes the status to Suspended, ApplyServerMissing
        // sees a result that is not Valid and leaves it alone, so suspension wins over
        // ServerUnknown.
        return ApplyServerMissing(ApplyRemoteBlock(Evaluate(activationCode)));
    }

    /// Sunucuda askıya alınmış/silinmiş olarak işaretlenen lisans için (RemoteLicenseBlock)
    /// yereldeki Valid sonucun üzerine Suspended yazar.
    private static LicenseCheckResult ApplyRemoteBlock(LicenseCheckResult result)
    {
        // Only Valid results are overridden; Invalid, Expired and the others pass through
        // unchanged.
        if (result.Status != LicenseStatus.Valid || result.License is null)
        {
            return result;
        }

        // Any stored status for the matching key suspends the license; the status text itself is
        // not examined.
        if (RemoteLicenseBlock.GetFor(result.License.LicenseKey) is null)
        {
            return result;
        }

        return new LicenseCheckResult
        {
            Status = LicenseStatus.Suspended,
            License = result.License,
            Message = Loc.T("license.suspended"),
            ClockRollbackDetected = result.ClockRollbackDetected,
        };
    }

    /// Sunucuda kaydı bulunmayan lisans için (ServerLicenseMissing işareti) yereldeki
    /// Valid sonucu ServerUnknown durumuna çevirir.
    private static LicenseCheckResult ApplyServerMissing(LicenseCheckResult result)
    {
        if (result.Status != LicenseStatus.Valid || result.License is null)
        {
            return result;
        }

        if (!ServerLicenseMissing.IsSetFor(result.License.LicenseKey))
        {
            return result;
        }

        return new LicenseCheckResult
        {
            Status = LicenseStatus.ServerUnknown,
            License = result.License,
            Message = Loc.T("license.server_unknown"),
            ClockRollbackDetected = result.ClockRollbackDetected,
        };
    }

    public LicenseCheckResult Activate(string activationCode)
    {
        // Unlike GetStatus, this does not consult the server-missing marker, since a successful
        // activation clears it below.
        LicenseCheckResult result = ApplyRemoteBlock(Evaluate(activationCode));
        if (result.Status == LicenseStatus.Valid)
        {
            AppLog.Info("desktop.license.activated");
        }
        else
        {
            AppLog.Warn("desktop.license.invalid", result.Status.ToString());
        }

        if (result.Status == LicenseStatus.Valid)
        {
            // The code is saved only when the result is Valid, so a rejected code never replaces a
            // working license file.
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(LicenseFilePath, (activationCode ?? string.Empty).Trim());

            // Geçerli bir lisans etkinleştirildiğinde "sunucuda kayıt yok" işareti temizlenir.
            ServerLicenseMissing.Clear();
        }

        return result;
    }

    public LicenseCheckResult ActivateFromFile(string filePath)
    {
        // Read errors reach the caller here, unlike GetStatus, which turns them into an Invalid
        // result.
        string activationCode = File.ReadAllText(filePath);
        return Activate(activationCode);
    }

    private LicenseCheckResult Evaluate(string activationCode)
    {
        string trimmed = (activationCode ?? string.Empty).Trim();

        // A signed token has exactly three dot-separated segments; anything else is rejected
        // before any signature work.
        if (trimmed.Count(c => c == '.') != 2)
        {
            return new LicenseCheckResult
            {
                Status = LicenseStatus.Invalid,
                Message = Loc.T("license.not_activation_code"),
            };
        }

        LicenseValidationResult tokenResult = Verifier.Value.TryParseAndVerifySignatureOnly(trimmed);
        if (!tokenResult.IsValid || tokenResult.Claims is null)
        {
            return new LicenseCheckResult
            {
                Status = LicenseStatus.Invalid,
                Message = tokenResult.Error ?? Loc.T("license.code_invalid"),
            };
        }

        // Set after the signature passes but before the device check, so logs carry the key even
        // for a mismatched device.
        AppLog.LicenseKey = tokenResult.Claims.LicenseKey;
        LicenseInfo info = LicenseInfo.FromClaims(tokenResult.Claims);

        // Device ids are compared ignoring case.
        if (!string.Equals(info.HardwareId, CurrentHardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseCheckResult
            {
                Status = LicenseStatus.HardwareMismatch,
                License = info,
                Message = Loc.T("license.other_device"),
            };
        }

        (DateTime nowUtc, bool rolled) = LicenseTimeGuard.GetTrustedUtcNow();

        // The comparison is strict, so a license expiring exactly at the trusted now still counts
        // as valid.
        if (info.ExpiryUtc is { } expiry && expiry < nowUtc)
        {
            TimeSpan remaining = LicenseGrace.Remaining(expiry, nowUtc);
            string message = Loc.F("license.expired_on", expiry.ToLocalTime());
            if (rolled)
            {
                message += Loc.T("license.clock_rollback");
            }

            if (remaining > TimeSpan.Zero)
            {
                // Days are rounded up, so 6.2 remaining days show as 7.
                message += " " + Loc.F("license.grace_active", Math.Ceiling(remaining.TotalDays));
            }

            return new LicenseCheckResult
            {
                Status = LicenseStatus.Expired,
                License = info,
                Message = message,
                ClockRollbackDetected = rolled,
                InGrace = remaining > TimeSpan.Zero,
                GraceRemaining = remaining,
            };
        }

        // Rounded up and clamped at zero, so 0.3 days left shows as 1. The value is null when the
        // license has no expiry.
        int? daysRemaining = info.ExpiryUtc is { } exp
            ? Math.Max(0, (int)Math.Ceiling((exp - nowUtc).TotalDays))
            : null;

        return new LicenseCheckResult
        {
            Status = LicenseStatus.Valid,
            License = info,
            Message = info.IsLifetime
                ? Loc.T("license.valid_lifetime")
                : Loc.F("license.valid_days", daysRemaining),
            ClockRollbackDetected = rolled,
        };
    }
}

/// Lisans doğrulama sonucu; UI bu alanlarla durumu gösterir.
public class LicenseCheckResult
{
    public required LicenseStatus Status { get; init; }
    public LicenseInfo? License { get; init; }
    public required string Message { get; init; }
    public bool ClockRollbackDetected { get; init; }

    public bool IsValid => Status == LicenseStatus.Valid;

    /// Süresi bitmiş ama hatırlatma penceresi içindeyse yedekleme yine çalışır.
    /// GraceRemaining pencerenin kalanı.
    public bool InGrace { get; init; }
    public TimeSpan GraceRemaining { get; init; }

    /// <summary>
    /// Backups may run for a Valid license or for an expired one still in grace. Suspended and
    /// ServerUnknown results never set InGrace, so they cannot back up.
    /// </summary>
    public bool CanBackup => IsValid || InGrace;
}
