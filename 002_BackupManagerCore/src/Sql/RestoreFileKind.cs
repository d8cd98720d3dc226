/*
 * Kinds of file a SQL restore works with: the full, differential and log backup types, plus a
 * catch-all.
 */
using BackupManager.Core.Integrations;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql;

public enum RestoreFileKind
{
    Full,
    Differential,
    Log,
    Other
}
