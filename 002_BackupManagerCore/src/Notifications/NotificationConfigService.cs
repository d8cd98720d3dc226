/*
 * Keeps one notification config row in local SQLite. RefreshAsync takes the license key and
 * hardware id from the license service, asks the panel for the config, and upserts it through
 * Save, while Load reads that row back for callers. Refreshes are serialized by a semaphore. Both
 * methods report failure by logging and returning null or false, except a cancellation while
 * waiting for the lock, which throws.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace BackupManager.Core.Notifications
{
    public sealed record NotificationChannelResult(string Channel, bool Success, string Error);

    /// <summary>
    /// Holds the notification config fetched from the panel, cached in local SQLite.
    /// </summary>
    public class NotificationBotConfig
    {
        /// <summary>
        /// Defaults to false, so a stored payload without this field loads as disabled and IsUsable
        /// is false.
        /// </summary>
        public bool Enabled { get; set; } = false;

        /// <summary>Bot username without @.</summary>
        public string BotUsername { get; set; } = "";

        public string CenterName { get; set; } = "";

        public string CenterCode { get; set; } = "";

        /// <summary>
        /// Save does not set this, so the stored JSON holds the default value; Load replaces it
        /// with the FetchedUtc column when that parses.
        /// </summary>
        public DateTime FetchedUtc { get; set; }

        /// <summary>True when enabled.</summary>
        public bool IsUsable => Enabled;
    }

    /// <summary>
    /// Fetches the notification config from the panel
    /// and caches it in the local SQLite database.
    /// </summary>
    public class NotificationConfigService
    {
        private readonly AppDatabase _database;
        private readonly Panel.PanelApiClient _panelApiClient;
        private readonly Licensing.LicenseService _licenseService;
        /// <summary>
        /// Allows one refresh at a time; a second caller waits and then performs its own fetch
        /// rather than reusing the first result.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public NotificationConfigService(AppDatabase database, Panel.PanelApiClient panelApiClient, Licensing.LicenseService licenseService)
        {
            _database = database;
            _panelApiClient = panelApiClient;
            _licenseService = licenseService;
        }

        /// <summary>Returns the cached config or null when not yet fetched.</summary>
        public NotificationBotConfig? Load()
        {
            try
            {
                using var connection = _database.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT JsonPayload, FetchedUtc FROM NotificationBotConfig WHERE Id = 1;";
                using var reader = command.ExecuteReader();
                // No row means nothing has been fetched yet. A JSON null literal also yields null,
                // and any read or parse failure is logged and yields null.
                if (!reader.Read()) return null;

                var config = JsonConvert.DeserializeObject<NotificationBotConfig>(reader.GetString(0));
                if (config is null) return null;

                // RoundtripKind keeps the UTC kind of the "O" string written by Save; if parsing
                // fails, FetchedUtc keeps whatever the JSON carried.
                if (DateTime.TryParse(reader.GetString(1), null, DateTimeStyles.RoundtripKind, out var fetched))
                    config.FetchedUtc = fetched;

                return config;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Notification config: could not read stored config: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches config from the panel and saves to the local database.
        /// </summary>
        public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        {
            // A cancellation here throws before the try, so the semaphore is not released for a
            // wait that never acquired it.
            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
                // A missing license or blank key ends the refresh without calling the panel.
                if (string.IsNullOrWhiteSpace(licenseKey))
                    return false;

                var result = await _panelApiClient.GetNotificationConfigAsync(
                    licenseKey!, _licenseService.CurrentHardwareId, cancellationToken).ConfigureAwait(false);
                // A null panel result leaves the cached row untouched.
                if (result is null) return false;

                Save(result);
                AppLogger.Info("Notification config refreshed from server");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Notification config refresh failed: {ex.Message}");
                return false;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private void Save(Panel.NotificationConfigResult result)
        {
            var config = new NotificationBotConfig
            {
                Enabled = result.Enabled,
                BotUsername = result.BotUsername,
                CenterName = result.CenterName,
                CenterCode = result.CenterCode
            };
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // The single row has Id 1 and ON CONFLICT overwrites it, so repeated refreshes never
            // add rows and Load reads the latest successful save.
            command.CommandText = "INSERT INTO NotificationBotConfig (Id, JsonPayload, FetchedUtc)\nVALUES (1, @json, @fetched)\nON CONFLICT(Id) DO UPDATE SET\n    JsonPayload = excluded.JsonPayload,\n    FetchedUtc = excluded.FetchedUtc;";
            command.Parameters.AddWithValue("@json", JsonConvert.SerializeObject(config));
            // Stamped with the save time as a round-trip UTC string, which Load parses back.
            command.Parameters.AddWithValue("@fetched", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
    }
}
