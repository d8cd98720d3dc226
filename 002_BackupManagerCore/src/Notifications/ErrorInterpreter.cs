/*
 * Maps an exception and its message to a localized text: a SqlException anywhere in the
 * inner-exception chain is matched by its error number, otherwise the message is matched against
 * fixed substrings, and null means nothing matched.
 */
using System;
using BackupManager.Core.Localization;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Notifications
{
    /// <summary>
    /// Maps an exception or error message to a localized, user-friendly message.
    /// Returns null when no known pattern matches.
    /// </summary>
    public static class ErrorInterpreter
    {
        public static string Interpret(Exception exception, string message)
        {
            // When a SqlException is found, only its number decides the result, and an unlisted
            // number returns null without trying the message patterns below.
            var sqlEx = FindSqlException(exception);
            if (sqlEx is { })
            {
                return sqlEx.Number switch
                {
                    53 or 2 => Loc.T("err.sql_connect"),
                    -2 => Loc.T("err.sql_timeout"),
                    18456 or 4060 => Loc.T("err.sql_access_denied"),
                    102 => Loc.T("err.sql_syntax"),
                    229 or 230 => Loc.T("err.sql_permission"),
                    262 => Loc.T("err.sql_create_db_denied"),
                    1801 => Loc.T("err.db_exists"),
                    3201 => (sqlEx.Message?.Contains("error 58", StringComparison.OrdinalIgnoreCase) ?? false) ||
                           (sqlEx.Message?.Contains("operating system error 58", StringComparison.OrdinalIgnoreCase) ?? false)
                                ? Loc.T("err.sql_os_error_58")
                                : Loc.T("err.backup_path"),
                    _ => null
                };
            }

            // A null message becomes empty, so every test fails and null is returned. The checks
            // run in order and the first hit wins: a message containing both "timeout" and "ftp"
            // yields err.op_timeout.
            var msg = message?.ToLowerInvariant() ?? "";
            if (msg.Contains("timeout")) return Loc.T("err.op_timeout");
            // && binds tighter than ||, so this matches "access" together with "denied", or
            // "unauthorized" alone.
            if (msg.Contains("access") && msg.Contains("denied") || msg.Contains("unauthorized"))
                return Loc.T("err.access_denied");
            if (msg.Contains("could not find") || msg.Contains("does not exist") || msg.Contains("not found"))
                return Loc.T("err.not_found");
            if (msg.Contains("ftp") || msg.Contains("530 ") || msg.Contains("fluentftp") || msg.Contains("unable to connect"))
                return Loc.T("err.ftp_upload");
            if (msg.Contains("operating system error 58") || msg.Contains("the specified server cannot perform the requested operation"))
                return Loc.T("err.sql_os_error_58");
            return null;
        }

        private static SqlException FindSqlException(Exception ex)
        {
            // Walks inward from the outermost exception and returns the first SqlException; a null
            // input returns null.
            for (var current = ex; current is not null; current = current.InnerException)
                if (current is SqlException sqlEx) return sqlEx;
            return null;
        }
    }
}
