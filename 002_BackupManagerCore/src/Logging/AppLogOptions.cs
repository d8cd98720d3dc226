/*
 * Settable logging configuration. Its defaults are: uploads on, 2000 ms batch spacing, 12 requests
 * per minute and 240 per hour, Information as the minimum level, and 30 days or 200 MB of local
 * retention.
 */
namespace BackupManager.Core.Logging;

public sealed class AppLogOptions
{
    public string? LogDirectory { get; set; }
    public string? ServerBaseUrl { get; set; }
    /// <summary>
    /// The license key and hardware id come from callbacks, so their values are fetched whenever
    /// the callbacks are invoked.
    /// </summary>
    public Func<string?>? LicenseKeyProvider { get; set; }
    public Func<string?>? HardwareIdProvider { get; set; }
    public DesktopLogSource Source { get; set; } = DesktopLogSource.Desktop;
    public string AppVersion { get; set; } = "0.0.0";
    public string OwnerPublicKeyPem { get; set; } = string.Empty;
    public bool UploadEnabled { get; set; } = true;
    public int UploadBatchSpacingMs { get; set; } = 2000;
    public int UploadMaxRequestsPerMinute { get; set; } = 12;
    public int UploadMaxRequestsPerHour { get; set; } = 240;
    public AppLogLevel MinimumLevel { get; set; } = AppLogLevel.Information;
    public int LocalRetentionDays { get; set; } = 30;
    public int LocalMaxTotalMb { get; set; } = 200;
}
