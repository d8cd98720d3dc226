using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BackupManager.Core.Logging;

namespace BackupManager.Core.Panel;

/// <summary>
/// A failed update download; <see cref="Error"/> tells why.
/// </summary>
public sealed class UpdateDownloadException : Exception
{
    public UpdateDownloadError Error { get; }

    public UpdateDownloadException(UpdateDownloadError error, string message, Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
    }
}

/// <summary>
/// Downloads and launches the installer published with a release. The file
/// must come over HTTPS and, when a SHA-256 is given, match it.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>Rejects files too small to be an installer, such as an HTML error page.</summary>
    private const long MinInstallerBytes = 1024 * 1024;

    /// <summary>Installs with a progress window and reopens the app afterwards.</summary>
    private const string InstallNowArguments =
        "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1";

    /// <summary>Installs without any window.</summary>
    private const string InstallOnExitArguments =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

    private const string FilePrefix = "ZenvoMexSetup-";

    public static string WorkDirectory => Path.Combine(Path.GetTempPath(), "ZenvoMex-update");

    /// <summary>
    /// The newest installer already on disk for a release newer than the
    /// installed one, so it need not be downloaded a second time.
    /// </summary>
    public static (string Version, string Path)? FindStaged(string? installedVersion)
    {
        try
        {
            if (!Directory.Exists(WorkDirectory))
            {
                return null;
            }

            (string Version, string Path)? newest = null;
            Version? newestVersion = null;
            foreach (var file in Directory.EnumerateFiles(WorkDirectory, FilePrefix + "*.exe"))
            {
                var version = Path.GetFileNameWithoutExtension(file)[FilePrefix.Length..];
                if (!UpdateGate.TryParseVersion(version, out var parsed)
                    || !UpdateGate.IsOlder(installedVersion, version)
                    || new FileInfo(file).Length < MinInstallerBytes)
                {
                    continue;
                }

                if (newestVersion is null || parsed > newestVersion)
                {
                    newestVersion = parsed;
                    newest = (version, file);
                }
            }

            return newest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drops every file once no installer newer than the installed build is
    /// left, so a used installer does not linger in %TEMP%.
    /// </summary>
    public static void CleanupIfUpToDate(string? installedVersion)
    {
        try
        {
            if (!Directory.Exists(WorkDirectory) || FindStaged(installedVersion) is not null)
            {
                return;
            }

            foreach (var stale in Directory.EnumerateFiles(WorkDirectory))
            {
                TryDelete(stale);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    public static bool IsHttps(string? url, out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Streams the file to disk, reporting 0..1 progress. Writes to a .part
    /// file and renames only after the file is validated, so a half-downloaded
    /// installer can never be launched.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string url,
        string expectedSha256,
        string version,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!IsHttps(url, out var uri))
        {
            throw new UpdateDownloadException(UpdateDownloadError.InvalidUrl, "Download URL is not https.");
        }

        Directory.CreateDirectory(WorkDirectory);
        var safeVersion = Regex.Replace(version, @"[^0-9A-Za-z.\-]", "_");
        var finalPath = Path.Combine(WorkDirectory, FilePrefix + safeVersion + ".exe");
        var partPath = finalPath + ".part";
        CleanOldFiles(finalPath);

        try
        {
            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                ConnectTimeout = TimeSpan.FromSeconds(20),
            };
            using var http = new HttpClient(handler)
            {
                // No total timeout; the caller's cancellation token stops a download.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenvoMex-Updater");

            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateDownloadException(
                    UpdateDownloadError.Network,
                    $"HTTP {(int)response.StatusCode}");
            }

            if (response.Content.Headers.ContentType?.MediaType is { } mediaType
                && mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateDownloadException(
                    UpdateDownloadError.NotInstaller,
                    "The link returned a web page, not a file.");
            }

            var total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(
                             partPath, FileMode.Create, FileAccess.Write, FileShare.None,
                             bufferSize: 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    if (total is > 0)
                    {
                        progress?.Report((double)done / total.Value);
                    }
                }
            }

            progress?.Report(1.0);

            ValidateFile(partPath, expectedSha256);

            File.Move(partPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch (UpdateDownloadException)
        {
            TryDelete(partPath);
            throw;
        }
        catch (OperationCanceledException)
        {
            TryDelete(partPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(partPath);
            AppLogger.Warning("Update download failed: " + ex.Message);
            throw new UpdateDownloadException(UpdateDownloadError.Network, ex.Message, ex);
        }
    }

    private static void ValidateFile(string path, string expectedSha256)
    {
        var info = new FileInfo(path);
        if (info.Length < MinInstallerBytes)
        {
            throw new UpdateDownloadException(
                UpdateDownloadError.NotInstaller,
                "File is too small to be an installer.");
        }

        // PE files start with "MZ".
        using (var header = File.OpenRead(path))
        {
            var magic = new byte[2];
            if (header.Read(magic, 0, 2) != 2 || magic[0] != (byte)'M' || magic[1] != (byte)'Z')
            {
                throw new UpdateDownloadException(
                    UpdateDownloadError.NotInstaller,
                    "File is not an executable.");
            }
        }

        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return;
        }

        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(sha.ComputeHash(stream));
        if (!string.Equals(actual, expectedSha256.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateDownloadException(UpdateDownloadError.HashMismatch, "SHA-256 mismatch.");
        }
    }

    /// <summary>
    /// Starts the installer. With relaunchAfterInstall it shows progress and
    /// reopens the app; otherwise it runs without a window.
    /// </summary>
    public static void Launch(string installerPath, bool relaunchAfterInstall = true)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(
            installerPath,
            relaunchAfterInstall ? InstallNowArguments : InstallOnExitArguments)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? WorkDirectory,
        };
        System.Diagnostics.Process.Start(startInfo);
    }

    private static void CleanOldFiles(string keep)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(WorkDirectory))
            {
                if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                }
            }
        }
        catch
        {
            // Stale files are harmless; a later download overwrites or adds alongside them.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }
}
