/*
 * Enums for a backup job's kind, its SQL Server backup type and how it is scheduled.
 */
using BackupManager.Core.Transfer;

namespace BackupManager.Core.Models;

public enum JobType
{
    Database,
    Folder
}

public enum SqlBackupType
{
    Full,
    Differential,
    Log
}

public enum ScheduleType
{
    Manual,
    Interval,
    Daily,
    Weekly
}
