/*
 * Drives UpdateService with a fake update source, a launcher that records launches and the trust
 * of one TestSigner. It checks that only a newer, validly signed, unexpired manifest is offered,
 * and that the installer is launched only when its bytes match the bytes the manifest was signed
 * over. Each test keeps one service and swaps the source's Manifest or Installer between calls.
 */
using BackupManager.Services;

namespace BackupManager.Tests;

// The desktop app's UpdateService (linked from 001_BackupManager) on the shared update code.
public class AppUpdateTests
{
    /// <summary>
    /// The signed manifest is built over these bytes, so any other bytes served later must be
    /// refused.
    /// </summary>
    private static readonly byte[] Installer = "installer"u8.ToArray();
    private readonly TestSigner _signer = new();

    [Fact]
    public async Task A_newer_signed_release_is_offered_and_an_older_one_is_not()
    {
        var source = new FakeUpdateSource(_signer.Manifest("9.1.0", Installer), Installer);
        var service = new UpdateService(source, new RecordingLauncher(), _signer.Trust);

        Assert.Equal("9.1.0", (await service.CheckForUpdateAsync())?.LatestVersion);

        source.Manifest = _signer.Manifest("0.9.0", Installer);
        Assert.Null(await service.CheckForUpdateAsync());
    }

    [Fact]
    public async Task A_manifest_signed_by_an_untrusted_key_or_past_its_date_is_refused()
    {
        // A fresh TestSigner has its own key, which the service must reject because it trusts only
        // _signer.
        var source = new FakeUpdateSource(new TestSigner().Manifest("9.1.0", Installer), Installer);
        var service = new UpdateService(source, new RecordingLauncher(), _signer.Trust);
        Assert.Null(await service.CheckForUpdateAsync());

        source.Manifest = _signer.Manifest("9.1.0", Installer, notAfter: DateTime.UtcNow.AddDays(-2));
        Assert.Null(await service.CheckForUpdateAsync());
    }

    [Fact]
    public async Task An_installer_whose_size_or_hash_differs_is_refused_and_not_launched()
    {
        var source = new FakeUpdateSource(_signer.Manifest("9.1.0", Installer), Installer);
        var launcher = new RecordingLauncher();
        var service = new UpdateService(source, launcher, _signer.Trust);
        var update = (await service.CheckForUpdateAsync())!;

        // Same length as the signed installer but different content, so only the hash check can
        // catch it; the next value differs in size instead.
        source.Installer = "installex"u8.ToArray();
        await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadAndApplyUpdateAsync(update));
        source.Installer = "installer, longer"u8.ToArray();
        await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadAndApplyUpdateAsync(update));
        Assert.Empty(launcher.Launches);

        source.Installer = Installer;
        await service.DownloadAndApplyUpdateAsync(update);
        Assert.Single(launcher.Launches);
    }
}
