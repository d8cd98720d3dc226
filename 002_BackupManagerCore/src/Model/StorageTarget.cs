/*
 * Describes one backup destination and its connection settings. Describe builds a location string
 * for each kind from the host, port and normalized remote root. SamePlaceAs compares two targets
 * only by that string, so credentials, timeouts and TLS or SSH settings never affect whether two
 * targets count as the same place.
 */
using BackupManager.Core.Storage;


namespace BackupManager.Core.Model;







public sealed record StorageTarget
{
    public StorageKind Kind { get; init; }
    public required string Host { get; init; }
    public int Port { get; init; } = 21;
    public required string Username { get; init; }
    public required string PasswordSecretId { get; init; }
    public required string RemoteRootPath { get; init; }
    public bool UsePassiveMode { get; init; } = true;
    public string? TlsCertificateThumbprint { get; init; }
    public bool TrustAnyCertificate { get; init; }
    public string? SshHostKeyFingerprint { get; init; }
    public string? S3Bucket { get; init; }
    public string S3Region { get; init; } = "ru-central1";
    public int S3ObjectLockDays { get; init; }
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan DataTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public string Describe()
    {
        var host = Host.Trim();
        var remote = RemotePath.Normalize(RemoteRootPath);
        var shownRemote = remote == "/" ? string.Empty : remote;

        return Kind switch {
            StorageKind.NetworkShare => host.TrimEnd('\\', '/') + shownRemote.Replace('/', '\\'),
            StorageKind.WebDav => host.TrimEnd('/') + shownRemote,
            StorageKind.Ftp => $"ftp://{host}:{Port}{shownRemote}",
            StorageKind.Ftps => $"ftps://{host}:{Port}{shownRemote}",
            StorageKind.Sftp => $"sftp://{host}:{Port}{shownRemote}",
            StorageKind.S3 => $"s3://{host}/{S3Bucket}{shownRemote}",
            StorageKind.HubDirect => $"центр отчётов {host}:{Port}",
            _ => $"{Kind} {host}{shownRemote}"
        };
    }


    /// <summary>
    /// The comparison ignores case. The port is part of the FTP, FTPS, SFTP and hub strings, so the
    /// same host on another port counts as a different place.
    /// </summary>
    public bool SamePlaceAs(StorageTarget other) =>
        string.Equals(Describe(), other.Describe(), StringComparison.OrdinalIgnoreCase);
}
