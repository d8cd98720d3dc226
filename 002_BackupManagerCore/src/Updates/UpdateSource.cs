/*
 * Fetches the update manifest and the installer, and ties both to the manifest checks.
 * ReadOfferAsync downloads the manifest text for a product and passes it to
 * UpdateManifestReader.Read, which returns an accepted offer or throws. DownloadInstallerAsync
 * then streams the installer from the offer's URL into a folder and compares the file's size and
 * SHA-256 with the offer. The extension methods need only the IUpdateSource transport, so they
 * work with any source.
 */
using System.Security.Cryptography;
using BackupManager.Core;
using BackupManager.Core.Updates;

namespace BackupManager.Infrastructure.Updates;

/// <summary>Откуда берутся манифест обновления и установщик.</summary>
public interface IUpdateSource
{
    /// <summary>Текст манифеста обновления для продукта.</summary>
    Task<string> GetManifestAsync(SiteProduct product, CancellationToken ct);

    /// <summary>Скачивает файл в поток, сообщая, сколько байт получено.</summary>
    Task DownloadAsync(Uri url, Stream destination, IProgress<long>? progress, CancellationToken ct);
}

/// <summary>Манифест и установщик с сайта DralaRex по https.</summary>
public sealed class HttpUpdateSource : IUpdateSource
{
    /// <summary>
    /// One client is shared by every instance and call. Its 10-minute Timeout replaces the default
    /// of 100 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<string> GetManifestAsync(SiteProduct product, CancellationToken ct)
    {
        using var response = await Http.GetAsync(DralaRexSite.UpdateManifestFor(product), ct);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server declares no length, and a null comparison is
        // false. So only a declared size over 64 KiB is refused here, before the body is read.
        if (response.Content.Headers.ContentLength > UpdateManifestReader.MaxManifestBytes)
            throw new UpdateException($"Манифест обновления больше {UpdateManifestReader.MaxManifestBytes} байт: не принят.");
        return await response.Content.ReadAsStringAsync(ct);
    }

    public async Task DownloadAsync(Uri url, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is copied through the
        // buffer rather than held whole in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            // Progress reports the running total, not each chunk. For example, reads of 81920 and
            // 1000 bytes report 81920, then 82920.
            progress?.Report(received);
        }
    }
}

/// <summary>Проверка и загрузка обновления — общие для приложения и службы.</summary>
public static class UpdateSourceExtensions
{
    /// <summary>Скачивает манифест продукта и принимает его проверкой <see cref="UpdateManifestReader"/>.</summary>
    public static async Task<UpdateOffer> ReadOfferAsync(this IUpdateSource source, SiteProduct product, UpdateTrust trust,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        var text = await source.GetManifestAsync(product, ct);
        // The manifest URL is passed as the source, so every rejection message names where the
        // manifest came from.
        return UpdateManifestReader.Read(text, product, trust, DralaRexSite.UpdateManifestFor(product), nowUtc);
    }

    /// <summary>
    /// Скачивает установщик в папку и сверяет его размер и SHA-256 с предложением; не сошлось —
    /// файл удаляется и бросается <see cref="UpdateException"/>.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(this IUpdateSource source, UpdateOffer offer, string folder,
        IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        // The file name comes from the last segment of the offer's URL. File.Create overwrites an
        // earlier download with the same name.
        var path = Path.Combine(folder, offer.FileName);
        // This block closes the written file before it is reopened for hashing, so the hash and
        // the length cover every written byte.
        await using (var file = File.Create(path))
            await source.DownloadAsync(offer.InstallerUrl, file, progress, ct);

        string sha256;
        await using (var file = File.OpenRead(path))
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        var size = new FileInfo(path).Length;
        if (size != offer.SizeBytes || sha256 != offer.Sha256)
        {
            // On any mismatch the file is deleted before throwing, so the returned path only ever
            // points to a file that matched.
            File.Delete(path);
            throw new UpdateException($"Скачанный установщик {offer.FileName} не совпал с манифестом " +
                $"(размер {size} из {offer.SizeBytes} байт, SHA-256 {sha256}): не запускается.");
        }
        return path;
    }
}
