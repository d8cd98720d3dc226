/*
 * Stores the application state as one indented JSON payload in row Id 1 of the AppState table in
 * the SQLite database. LoadAsync reads that row; when it is missing, it tries the old
 * appstate.json under AppPaths.Root and writes the result, or a fresh AppState, back through
 * SaveAsync. Each SQL call runs on a thread-pool task with its own connection.
 */
using System.Text.Json;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Users;
using BackupManager.Core.Utils;

namespace BackupManager.Core.State;

/// <summary>
///     Persists <see cref="AppState"/> as JSON in the shared SQLite database.
///     Existing installs that had the old appstate.json will be migrated on first load.
/// </summary>
public class AppStateStore
{
    private readonly AppDatabase _database;
    private readonly string _legacyFilePath;

    public AppStateStore(AppDatabase database)
    {
        _database = database;
        _legacyFilePath = Path.Combine(AppPaths.Root, "appstate.json");
    }

    /// <summary>
    /// Never throws. A row holding JSON null is replaced by a new AppState, and any read, parse or
    /// write failure also yields defaults.
    /// </summary>
    public async Task<AppState> LoadAsync()
    {
        try
        {
            var json = await ReadPayloadAsync();
            if (json is not null)
                return JsonSerializer.Deserialize<AppState>(json) ?? new AppState();

            // One-time migration from the legacy JSON file.
            var migrated = await TryLoadLegacyFileAsync();
            var state = migrated ?? new AppState();
            // Writing here creates row 1, so later loads take the first branch and never read the
            // legacy file again, even when migration found nothing.
            await SaveAsync(state);
            return state;
        }
        catch (Exception ex)
        {
            // Never crash the UI on load — fall back to defaults.
            AppLogger.Error("Loading app state failed", ex);
            return new AppState();
        }
    }

    public async Task SaveAsync(AppState state)
    {
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        await WritePayloadAsync(json);
    }

    private async Task<string?> ReadPayloadAsync()
    {
        return await Task.Run(() =>
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT JsonPayload FROM AppState WHERE Id = 1;";
            return cmd.ExecuteScalar() as string;
        });
    }

    private async Task WritePayloadAsync(string json)
    {
        await Task.Run(() =>
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Upsert keyed on the fixed Id 1, so the table holds at most one state row and each
            // save replaces the last.
            cmd.CommandText = """
                              INSERT INTO AppState (Id, JsonPayload) VALUES (1, @json)
                              ON CONFLICT(Id) DO UPDATE SET JsonPayload = excluded.JsonPayload;
                              """;
            cmd.Parameters.AddWithValue("@json", json);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns null when the file is absent, unreadable or invalid, so LoadAsync falls back to
    /// defaults.
    /// </summary>
    private async Task<AppState?> TryLoadLegacyFileAsync()
    {
        try
        {
            if (!File.Exists(_legacyFilePath)) return null;
            var json = await File.ReadAllTextAsync(_legacyFilePath);
            var state = JsonSerializer.Deserialize<AppState>(json);
            if (state is not null)
                AppLogger.Info("App state migrated from appstate.json to SQLite");
            return state;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Migrating legacy appstate.json failed", ex);
            return null;
        }
    }
}
