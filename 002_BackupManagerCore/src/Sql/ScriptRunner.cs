/*
 * Runs a configured SQL script against a server by cutting its text into batches at GO lines and
 * executing them one after another on a single connection. Failures are logged and returned in a
 * ScriptExecutionResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql
{
    public class ScriptExecutionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public Exception? Exception { get; set; }
    }

    public class ScriptRunner
    {
        // matches a "GO" line: optional whitespace, "GO", optional trailing whitespace
        private static readonly Regex GoSeparator = new(
            @"^\s*GO\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        public async Task<ScriptExecutionResult> ExecuteAsync(SqlConnectionSettings settings, SqlScript script)
        {
            // A missing or disabled script is reported as success, as is a script that holds only
            // separators.
            if (script == null || !script.Enabled)
                return new ScriptExecutionResult { Success = true, Message = "Script disabled/not configured" };

            var batches = SplitIntoBatches(script.CommandText);
            if (batches.Count == 0)
                return new ScriptExecutionResult { Success = true, Message = "Script empty after removing GO separators" };

            try
            {
                // One connection serves all batches, so session settings made by an earlier batch
                // still apply to later ones.
                using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync();

                foreach (var batch in batches)
                {
                    using var command = new SqlCommand(batch, connection);
                    command.CommandTimeout = script.TimeoutSeconds;
                    // The timeout applies to each batch separately. The first failing batch throws
                    // and later batches are skipped; no transaction is opened here, so earlier
                    // batches are not undone.
                    await command.ExecuteNonQueryAsync();
                }

                AppLogger.Info($"SQL Script executed: {script.Name} ({batches.Count} batch(es))");
                return new ScriptExecutionResult { Success = true, Message = "Script executed successfully" };
            }
            catch (Exception ex)
            {
                AppLogger.Error($"SQL Script failed: {script.Name}", ex);
                return new ScriptExecutionResult { Success = false, Exception = ex, Message = ex.Message };
            }
        }

        private static List<string> SplitIntoBatches(string? commandText)
        {
            if (string.IsNullOrWhiteSpace(commandText))
                return new List<string>();

            // Split drops the GO lines. Trimming and discarding blank pieces removes empty
            // batches, such as those left by consecutive GO lines or a trailing GO.
            return GoSeparator.Split(commandText)
                              .Select(b => b.Trim())
                              .Where(b => !string.IsNullOrWhiteSpace(b))
                              .ToList();
        }
    }
}
