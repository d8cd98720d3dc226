/*
 * Checks the DralaRex update site for a newer signed release of the app and installs it. The check
 * reads the manifest through the update source and accepts it only through UpdateManifestReader
 * and the vendor's keys; any failure means "no update", so the pages need no error handling. The
 * install downloads the installer, checks its size and SHA-256 against the manifest, then starts
 * it; any failure there throws with a message the page shows.
 */
using System.IO;
using BackupManager.Core;
using BackupManager.Core.Updates;
using BackupManager.Infrastructure.Updates;

namespace BackupManager.Services;

public class UpdateService
{
    private readonly IUpdateSource _source;
    private readonly IInstallerLauncher _launcher;
    private readonly UpdateTrust _trust;

    public UpdateService() : this(new HttpUpdateSource(), new ProcessInstallerLauncher(), UpdateTrust.DralaRex) { }

    public UpdateService(IUpdateSource source, IInstallerLauncher launcher, UpdateTrust trust)
    {
        _source = source;
        _launcher = launcher;
        _trust = trust;
    }

    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>A newer release found by a check.</summary>
    public sealed class UpdateInfo(UpdateOffer offer)
    {
        public UpdateOffer Offer { get; } = offer;
        public string LatestVersion => Offer.VersionText;
    }

    /// <summary>The newer release, or null when up to date or when the check failed.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var offer = await _source.ReadOfferAsync(SiteProduct.Backupper, _trust, DateTimeOffset.UtcNow, CancellationToken.None);
            return UpdateVersions.IsNewer(offer.Version, CurrentVersion) ? new UpdateInfo(offer) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task DownloadAndApplyUpdateAsync(UpdateInfo update)
    {
        var folder = Path.Combine(Path.GetTempPath(), "BackupManager", "updates");
        var installer = await _source.DownloadInstallerAsync(update.Offer, folder, null, CancellationToken.None);
        _launcher.Launch(installer, Path.Combine(folder, $"install-{update.LatestVersion}.log"));
    }
}
