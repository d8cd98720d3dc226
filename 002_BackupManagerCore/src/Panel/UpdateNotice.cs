using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Panel;

/// <summary>
/// What the installed build was told about the newest release: its version
/// and where to download it.
/// </summary>
public class UpdateNotice
{
    public string Version { get; set; } = "";
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool Mandatory { get; set; }
    public DateTime NoticedUtc { get; set; }

    /// <summary>
    /// The version the operator has dismissed. Once a newer release appears,
    /// <see cref="Version"/> differs and the question comes back.
    /// </summary>
    public string? AcknowledgedVersion { get; set; }
}

/// <summary>
/// The shared row behind the "a new version is available" prompt. Only the
/// newest release is kept.
/// </summary>
public class UpdateNoticeStore
{
    private readonly AppDatabase _database;

    public UpdateNoticeStore(AppDatabase database)
    {
        _database = database;
    }

    public UpdateNotice? Load()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Version, DownloadUrl, ReleaseNotes, Mandatory, NoticedUtc, AcknowledgedVersion\n" +
                              "FROM UpdateNotice WHERE Id = 1;";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new UpdateNotice
        {
            Version = reader.GetString(0),
            DownloadUrl = reader.IsDBNull(1) ? null : reader.GetString(1),
            ReleaseNotes = reader.IsDBNull(2) ? null : reader.GetString(2),
            Mandatory = reader.GetInt64(3) != 0,
            NoticedUtc = DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
            AcknowledgedVersion = reader.IsDBNull(5) ? null : reader.GetString(5),
        };
    }

    /// <summary>
    /// Records the newest release. Keeps the acknowledgement across a refresh
    /// of the same version, so a prompt the user already dismissed stays
    /// dismissed.
    /// </summary>
    public void SaveLatest(LatestVersionResult latest)
    {
        var existing = Load();
        var acknowledged = existing is not null
                           && string.Equals(existing.Version, latest.Version, StringComparison.OrdinalIgnoreCase)
            ? existing.AcknowledgedVersion
            : null;

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO UpdateNotice (Id, Version, DownloadUrl, ReleaseNotes, Mandatory, NoticedUtc, AcknowledgedVersion)\n" +
            "VALUES (1, @version, @downloadUrl, @releaseNotes, @mandatory, @noticedUtc, @acknowledgedVersion)\n" +
            "ON CONFLICT(Id) DO UPDATE SET\n" +
            "    Version = excluded.Version,\n" +
            "    DownloadUrl = excluded.DownloadUrl,\n" +
            "    ReleaseNotes = excluded.ReleaseNotes,\n" +
            "    Mandatory = excluded.Mandatory,\n" +
            "    NoticedUtc = excluded.NoticedUtc,\n" +
            "    AcknowledgedVersion = excluded.AcknowledgedVersion;";
        command.Parameters.AddWithValue("@version", latest.Version);
        command.Parameters.AddWithValue("@downloadUrl", (object?)latest.DownloadUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("@releaseNotes", (object?)latest.ReleaseNotes ?? DBNull.Value);
        command.Parameters.AddWithValue("@mandatory", latest.Mandatory == true ? 1 : 0);
        command.Parameters.AddWithValue("@noticedUtc", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("@acknowledgedVersion", (object?)acknowledged ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Records that this release no longer needs to be brought up.</summary>
    public void MarkAcknowledged(string version)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE UpdateNotice SET AcknowledgedVersion = @version WHERE Id = 1;";
        command.Parameters.AddWithValue("@version", version);
        command.ExecuteNonQuery();
    }
}
