/*
 * Update test doubles: a manifest signed with a test key that only the tests trust, an update
 * source serving that manifest and an installer from memory, and a launcher that records launches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupManager.Core;
using BackupManager.Core.Licensing;
using BackupManager.Core.Updates;
using BackupManager.Infrastructure.Updates;

namespace BackupManager.Tests;

/// <summary>
/// Creates a new P-256 key per instance, so a manifest signed by one instance fails against
/// another's Trust.
/// </summary>
internal sealed class TestSigner
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Publishes the public half as base64 SubjectPublicKeyInfo under the id test-key.
    /// </summary>
    public UpdateTrust Trust => new([new VendorPublicKey("test-key", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()))]);

    /// <summary>
    /// notAfter defaults to 30 days ahead, so the manifest is current; size and hash default to the
    /// given installer, and a test can pass a different size.
    /// </summary>
    public string Manifest(string version, byte[] installer, DateTime? notAfter = null, long? size = null)
    {
        var payload = JsonSerializer.Serialize(new
        {
            product = "backupper",
            version,
            releaseDate = "2026-12-01",
            notAfter = (notAfter ?? DateTime.UtcNow.AddDays(30)).ToString("yyyy-MM-dd"),
            installerUrl = $"https://{DralaRexSite.Domain}/files/BackupManagerSetup-{version}.exe",
            sizeBytes = size ?? installer.Length,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)),
        });
        // Signs the UTF-8 bytes of the exact payload string with SHA-256; embedding the payload as
        // a string carries those bytes unchanged.
        var signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        return JsonSerializer.Serialize(new UpdateManifestFile { Payload = payload, Signature = signature });
    }
}

/// <summary>
/// Ignores the product and URL it is asked for; the properties let a test swap the manifest or
/// installer.
/// </summary>
internal sealed class FakeUpdateSource(string manifest, byte[] installer) : IUpdateSource
{
    public string Manifest { get; set; } = manifest;
    public byte[] Installer { get; set; } = installer;

    public Task<string> GetManifestAsync(SiteProduct product, CancellationToken ct) => Task.FromResult(Manifest);

    /// <summary>
    /// Writes the whole installer at once, then reports its full length as a single progress step.
    /// </summary>
    public async Task DownloadAsync(Uri url, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        await destination.WriteAsync(Installer, ct);
        progress?.Report(Installer.Length);
    }
}

/// <summary>
/// Records the installer and log paths and starts nothing, so tests can count launches.
/// </summary>
internal sealed class RecordingLauncher : IInstallerLauncher
{
    public List<(string Installer, string Log)> Launches { get; } = [];

    public void Launch(string installerPath, string logPath) => Launches.Add((installerPath, logPath));
}
