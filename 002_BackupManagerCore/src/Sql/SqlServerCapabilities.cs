/*
 * Decides whether backup statements may add COMPRESSION by querying the engine edition once per
 * connection string and caching the answer for the whole process in a thread-safe dictionary.
 * ResetCache drops entries when settings change, and IsCompressionNotSupported recognises the
 * engine's rejection afterwards from the message text.
 */
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql;

/// <summary>
/// SQL Server edition caveats for backups. Express does not support
/// <c>WITH COMPRESSION</c> on backups: the statement fails with
/// "'COMPRESSION' is not supported in 'Microsoft SQL Server Express Edition'".
/// </summary>
public static class SqlServerCapabilities
{
    /// <summary>
    /// Keys compare case-insensitively, so connection strings that differ only in case share one
    /// cached answer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> CompressionCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Drops the cached edition check — all of it (null) or for one connection string.
    /// Call this after changing the connection settings if it could be a different instance.
    /// </summary>
    public static void ResetCache(string? connectionString = null)
    {
        if (connectionString == null) CompressionCache.Clear();
        else CompressionCache.TryRemove(connectionString, out _);
    }

    /// <summary>
    /// Whether the instance accepts <c>WITH COMPRESSION</c> on BACKUP DATABASE.
    /// Express → false; Standard/Enterprise/Developer/Web → true. Unknown editions → true
    /// (let the command fail with its own message rather than silently drop the option).
    /// Reuses an open connection. Cached per connection string.
    /// </summary>
    public static async Task<bool> SupportsBackupCompressionAsync(SqlConnection connection)
    {
        var key = connection.ConnectionString;
        if (CompressionCache.TryGetValue(key, out var cached)) return cached;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);";
        cmd.CommandTimeout = 15;
        // A NULL or non-int result becomes 0, which counts as supported.
        var edition = await cmd.ExecuteScalarAsync() is int e ? e : 0;
        var ok = edition != 4; // 4 = Express

        // Concurrent first calls may each query the server; they store the same answer.
        CompressionCache[key] = ok;
        return ok;
    }

    /// <summary>Recognises the engine's "no compression on this edition" errors.</summary>
    public static bool IsCompressionNotSupported(Exception ex)
    {
        // Walks the exception and its inner exceptions until InnerException is null.
        for (var e = ex; e != null; e = e.InnerException!)
        {
            var message = e.Message ?? "";
            if (message.Contains("Express Edition", StringComparison.OrdinalIgnoreCase)
                || message.Contains("COMPRESSION is not supported", StringComparison.OrdinalIgnoreCase)
                || message.Contains("WITH COMPRESSION is not supported", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
