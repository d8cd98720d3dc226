using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using BackupManager.Core.Utils;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Panel;

/// <summary>
/// The update the installed build is held to: the installed and required
/// versions, and where the release can be found.
/// </summary>
public sealed class UpdateBlockInfo
{
    public string InstalledVersion { get; init; } = "";
    public string RequiredVersion { get; init; } = "";
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? ReleaseNotes { get; init; }
    public string SupportUrl { get; init; } = "https://zenvomex.ir";
}

public sealed class UpdateGate
{
    private readonly AppDatabase _database;
    private readonly PanelApiClient _panelApiClient;
    private readonly UpdateNoticeStore _updateNoticeStore;

    public UpdateGate(
        AppDatabase database,
        PanelApiClient panelApiClient,
        UpdateNoticeStore updateNoticeStore)
    {
        _database = database;
        _panelApiClient = panelApiClient;
        _updateNoticeStore = updateNoticeStore;
    }

    /// <summary>
    /// Reads the local record. Returns null when there is no requirement or
    /// the installed build already meets it.
    /// </summary>
    public UpdateBlockInfo? GetBlock()
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT RequiredVersion, LatestVersion, DownloadUrl, ReleaseNotes\n" +
                                  "FROM UpdateRequirement WHERE Id = 1;";
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            var required = reader.GetString(0);
            var installed = AppVersionInfo.Version;
            if (!IsOlder(installed, required))
            {
                return null;
            }

            return new UpdateBlockInfo
            {
                InstalledVersion = installed,
                RequiredVersion = required,
                LatestVersion = reader.IsDBNull(1) ? null : reader.GetString(1),
                DownloadUrl = reader.IsDBNull(2) ? null : reader.GetString(2),
                ReleaseNotes = reader.IsDBNull(3) ? null : reader.GetString(3),
            };
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Reading update requirement failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Pulls the versions from the panel and stores them. Returns false when
    /// the panel could not be asked, so the caller can tell "no requirement"
    /// apart from "couldn't ask".
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var policy = await _panelApiClient.GetUpdatePolicyAsync(cancellationToken);
        switch (policy.Status)
        {
            case UpdatePolicyStatus.Failed:
                return false;
            case UpdatePolicyStatus.NoRelease:
                Clear();
                return true;
            case UpdatePolicyStatus.Ok when policy.Latest is not null:
                Apply(policy);
                return true;
            default:
                return false;
        }
    }

    private void Apply(UpdatePolicyResult policy)
    {
        var latest = policy.Latest!;

        // A release becomes a hard requirement in two ways: the panel names a
        // minimum supported version, or the latest release itself is mandatory.
        string? required = null;
        if (TryParseVersion(policy.MinimumRequiredVersion, out _))
        {
            required = policy.MinimumRequiredVersion;
        }
        else if (latest.Mandatory && TryParseVersion(latest.Version, out _))
        {
            required = latest.Version;
        }

        try
        {
            if (required is null)
            {
                Clear();
            }
            else
            {
                Save(required, latest);
            }

            // The "update available" notice is only written when the installed
            // build is older than the latest release.
            if (IsOlder(AppVersionInfo.Version, latest.Version))
            {
                _updateNoticeStore.SaveLatest(latest);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Saving update requirement failed: " + ex.Message);
        }
    }

    private void Save(string required, LatestVersionResult latest)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO UpdateRequirement (Id, RequiredVersion, LatestVersion, DownloadUrl, ReleaseNotes, CheckedUtc)\n" +
            "VALUES (1, @required, @latest, @downloadUrl, @releaseNotes, @checkedUtc)\n" +
            "ON CONFLICT(Id) DO UPDATE SET\n" +
            "    RequiredVersion = excluded.RequiredVersion,\n" +
            "    LatestVersion = excluded.LatestVersion,\n" +
            "    DownloadUrl = excluded.DownloadUrl,\n" +
            "    ReleaseNotes = excluded.ReleaseNotes,\n" +
            "    CheckedUtc = excluded.CheckedUtc;";
        command.Parameters.AddWithValue("@required", required);
        command.Parameters.AddWithValue("@latest", (object?)latest.Version ?? DBNull.Value);
        command.Parameters.AddWithValue("@downloadUrl", (object?)latest.DownloadUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("@releaseNotes", (object?)latest.ReleaseNotes ?? DBNull.Value);
        command.Parameters.AddWithValue("@checkedUtc", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    private void Clear()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM UpdateRequirement WHERE Id = 1;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Three-part numeric comparison. Only the first three parts of a version
    /// decide whether a release is newer.
    /// </summary>
    public static bool IsOlder(string? installed, string? required)
    {
        return TryParseVersion(installed, out var a)
               && TryParseVersion(required, out var b)
               && a < b;
    }

    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim().Split('+')[0].Split('-')[0].Trim();
        if (!Version.TryParse(trimmed, out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}
