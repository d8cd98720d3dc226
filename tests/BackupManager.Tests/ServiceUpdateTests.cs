/*
 * Drives the update service through checking, verifying and launching an update, using a manifest
 * signed with a per-instance test key, an in-memory source and a launcher that only records. Every
 * service made by the helper uses the same temporary state file, so services built one after
 * another share what earlier ones persisted. The idle gate polls every 50 ms, so an install
 * notices a released backup lock quickly.
 */
using BackupManager.Application.Jobs;
using BackupManager.Application.Updates;
using BackupManager.Core;
using BackupManager.Core.Updates;
using BackupManager.Infrastructure.Updates;
using BackupManager.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests;

public class ServiceUpdateTests
{
    /// <summary>
    /// The bytes the manifest's hash and size are computed from.
    /// </summary>
    private static readonly byte[] Installer = "installer"u8.ToArray();
    private readonly TestSigner _signer = new();
    private readonly JobLockManager _locks = new(1);
    private readonly RecordingLauncher _launcher = new();
    private readonly string _folder = TestEnvironment.TempFolder();

    /// <summary>
    /// Trust defaults to this instance's signer; pass another to test rejection.
    /// </summary>
    private UpdateService Service(FakeUpdateSource source, UpdateTrust? trust = null, string version = "1.0.0") => new(
        new UpdateOptions
        {
            Product = SiteProduct.Backupper, ProductName = "DralaRex Backupper", CurrentVersion = Version.Parse(version),
            StateFile = Path.Combine(_folder, "update.json"), DownloadDirectory = Path.Combine(_folder, "updates")
        },
        source, _launcher,
        new BackupIdleGate(_locks, new RunningOperations(), TimeProvider.System) { PollInterval = TimeSpan.FromMilliseconds(50) },
        new UpdateFolderGuard(), trust ?? _signer.Trust, TimeProvider.System, NullLogger<UpdateService>.Instance, () => 0);

    [Fact]
    public void RecordStartup_is_true_once_after_a_version_change()
    {
        var source = new FakeUpdateSource("", Installer);
        Assert.False(Service(source).RecordStartup());
        Assert.False(Service(source).RecordStartup());
        // The state file from the earlier calls still records 1.0.0, so the first service on 1.1.0
        // reports a change and the next one does not.
        Assert.True(Service(source, version: "1.1.0").RecordStartup());
        Assert.False(Service(source, version: "1.1.0").RecordStartup());
    }

    [Fact]
    public async Task A_newer_offer_is_verified_and_launched_only_once_backups_are_idle()
    {
        var service = Service(new FakeUpdateSource(_signer.Manifest("1.2.0", Installer), Installer));
        await service.CheckAsync(CancellationToken.None);
        Assert.Equal("1.2.0", service.State.AvailableVersion);
        Assert.True(service.State.CanInstall);

        // A held job lock stands for a running backup and keeps the idle gate closed.
        var job = _locks.TryAcquire(Guid.NewGuid(), out _)!;
        // Deliberately not awaited, so the test can watch it wait.
        var install = service.InstallAsync(CancellationToken.None);
        await TestEnvironment.WaitUntil(() => service.State.Phase == UpdatePhase.WaitingForBackups);
        // Four poll intervals, long enough to show the launch is really held back.
        await Task.Delay(200);
        Assert.Empty(_launcher.Launches);

        // Releasing the lock opens the gate and lets the pending install finish.
        job.Dispose();
        await install;
        Assert.Equal(UpdatePhase.Installing, service.State.Phase);
        // The launched file must hold exactly the bytes the manifest described.
        Assert.Equal(Installer, File.ReadAllBytes(Assert.Single(_launcher.Launches).Installer));
    }

    [Fact]
    public async Task An_installer_with_another_hash_is_never_launched()
    {
        // The served bytes have the same length of 9, so the size matches and only the SHA-256
        // differs.
        var source = new FakeUpdateSource(_signer.Manifest("1.2.0", Installer), "installex"u8.ToArray());
        var service = Service(source);
        await service.CheckAsync(CancellationToken.None);

        await service.InstallAsync(CancellationToken.None);

        Assert.Equal(UpdatePhase.Failed, service.State.Phase);
        Assert.Empty(_launcher.Launches);
    }

    [Fact]
    public async Task An_untrusted_manifest_leaves_the_service_on_its_version_with_the_reason()
    {
        // A second signer has its own key, which the default trust does not list.
        var service = Service(new FakeUpdateSource(new TestSigner().Manifest("1.2.0", Installer), Installer));

        await service.CheckAsync(CancellationToken.None);
        await service.InstallAsync(CancellationToken.None);

        Assert.Equal(UpdatePhase.Failed, service.State.Phase);
        Assert.False(service.State.CanInstall);
        // A rejected manifest offers no version at all.
        Assert.Null(service.State.AvailableVersion);
        Assert.Contains("Подпись", service.State.LastCheckError);
        Assert.Empty(_launcher.Launches);
    }
}
