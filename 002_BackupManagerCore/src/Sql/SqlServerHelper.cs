/*
 * Opens SQL Server connections from the stored connection settings. It can run a pass/fail probe
 * that never throws, or hand a live connection back to the caller.
 */
using BackupManager.Core.Models;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql;

public class SqlServerHelper
{
    private readonly SqlConnectionSettings _settings;

    public SqlServerHelper(SqlConnectionSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Reduces the detailed probe to its success flag and discards the message.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
        => (await TestConnectionDetailedAsync()).Success;

    public async Task<(bool Success, string Message)> TestConnectionDetailedAsync(CancellationToken ct = default)
    {
        try
        {
            using var connection = new SqlConnection(_settings.GetConnectionString());
            await connection.OpenAsync(ct);

            return (true, Localization.Loc.T("jobedit.sql_test_ok"));
        }
        catch (OperationCanceledException)
        {
            return (false, Localization.Loc.T("jobedit.sql_test_failed_cancelled"));
        }
        catch (Exception ex)
        {
            Logging.AppLogger.Error("SQL Connection failed", ex);

            // Failures return the driver's own exception text, so the caller sees the server or
            // network detail rather than a localized string.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The connection comes back already open; the caller owns it and must dispose it.
    /// </summary>
    public async Task<SqlConnection> OpenConnectionAsync()
    {
        var connection = new SqlConnection(_settings.GetConnectionString());

        await connection.OpenAsync();

        return connection;
    }
}
