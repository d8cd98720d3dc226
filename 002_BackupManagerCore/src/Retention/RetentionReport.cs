/*
 * Formats a retention result as a multi-line text summary of deleted and failed counts, freed
 * space, remaining files and duration.
 */
using BackupManager.Core.Models;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Retention;

public static class RetentionReport
{
    public static string Build(RetentionResult result)
    {
        return
$@"♻️ Retention Report

Deleted Files :
{result.DeletedFiles}

Failed Deletes :
{result.FailedDeletes}

Freed Space :
{FileSizeFormatter.Format(result.FreedBytes)}

Remaining Files :
{result.RemainingFiles}

Duration :
{result.Duration}";
    }
}
