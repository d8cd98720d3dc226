/*
 * Runs retention for one job. It scans the job's backup folder, keeps only files named with the
 * job's prefix and drops those still waiting to upload. The policy then chooses deletions,
 * treating each multi-part set as one backup, and the service deletes those files and rescans to
 * report what remains. Progress goes to the console and errors go to the application log; the
 * method returns a result instead of throwing.
 */
using BackupManager.Core.Config;
using BackupManager.Core.Models;
using BackupManager.Core.Transfer;
using BackupManager.Core.Utils;
using BackupManager.Core.Compression;

namespace BackupManager.Core.Retention;

public class RetentionService
{
    private readonly RetentionScanner _scanner;
    private readonly RetentionPolicy _policy;
    private readonly SettingsStore _settingsStore;

    public RetentionService(
        RetentionScanner scanner,
        RetentionPolicy policy,
        SettingsStore settingsStore)
    {
        _scanner = scanner;
        _policy = policy;
        _settingsStore = settingsStore;
    }

    public RetentionResult Cleanup(BackupJob job)
    {
        // Settings are loaded fresh on every run, so the folder follows the current BackupPath.
        var settings = _settingsStore.Load();

        var result = new RetentionResult();
        result.StartTime = DateTime.Now;

        Console.WriteLine("=================================");
        Console.WriteLine("Retention Started");
        Console.WriteLine("=================================");

        try
        {
            // A job with no retention block, or with retention turned off, counts as a successful
            // run with zero deletions.
            if (job.Retention == null ||
                !job.Retention.Enabled)
            {
                Console.WriteLine("Retention Disabled");

                result.Success = true;
                result.EndTime = DateTime.Now;

                return result;
            }

            Console.WriteLine("Job : " + job.Name);
            Console.WriteLine("Database : " + job.Database.Database);
            Console.WriteLine("Folder : " + job.EffectiveBackupPath(settings.BackupPath));
            Console.WriteLine($"Keep Last Files : {job.Retention.KeepLastFiles}");
            Console.WriteLine($"Keep Days : {job.Retention.KeepDays}");
            Console.WriteLine($"Delete BAK : {job.Retention.DeleteBakAfterZip}");

            var files = _scanner.Scan(job.EffectiveBackupPath(settings.BackupPath));
            // Folder jobs are matched by the job name and database jobs by the database name, and
            // the underscore is required after it. For example, the prefix Sales matches
            // Sales_x.zip but not SalesArchive_x.zip.
            var filePrefix = job.JobType == JobType.Folder
                ? Helpers.GetSafeFileName(job.Name)
                : Helpers.GetSafeFileName(job.Database.Database);

            files = files
                .Where(x => x.Name.StartsWith(filePrefix + "_", StringComparison.OrdinalIgnoreCase))
                .ToList();

            result.TotalFiles = files.Count;
            result.TotalSizeBefore = files.Sum(x => x.Size);

            Console.WriteLine($"Files Found : {result.TotalFiles}");
            Console.WriteLine("Total Size : " + FileSizeFormatter.Format(result.TotalSizeBefore));

            // A file whose full path is in the pending-upload set is never a candidate, so it
            // survives even if every rule would delete it.
            var protectedFiles =
                PendingUploadStore.GetProtectedFiles();

            // فایل‌هایی که هنوز در انتظار آپلود هستند حذف نشوند.
            var candidates = files
                .Where(x => !protectedFiles.Contains(x.FullName))
                .ToList();

            // تقسیم‌بندی چندبخشی = یک بکاپ منطقی؛ حذف به اندازه نگهداری و نه به تعداد تکه‌ها.
            var filesToDelete = _policy
                .SelectFilesToDelete(job,
                    ZipPartHelper.CollapseSets(candidates, out var setMembers))
                .SelectMany(x => setMembers.TryGetValue(x.FullName, out var members)
                    ? (IEnumerable<RetentionFileInfo>)members
                    : new[] { x })
                .ToList();

            // Each set the policy selects is expanded back into all of its member parts through
            // setMembers, so this is a count of files, not of backups.
            Console.WriteLine($"Files To Delete : {filesToDelete.Count}");

            foreach (var file in filesToDelete)
            {
                try
                {
                    Console.WriteLine("Deleting : " + file.Name);

                    // A file that is already gone is skipped without a message and counts as
                    // neither deleted nor failed.
                    if (File.Exists(file.FullName))
                    {
                        File.Delete(file.FullName);

                        result.DeletedFiles++;
                        result.Deleted.Add(file);

                        Console.WriteLine("Deleted OK");
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete is recorded and logged, but it does not stop the remaining
                    // deletions or mark the run unsuccessful.
                    result.FailedDeletes++;
                    result.Failed.Add(file);
                    result.Messages.Add(file.Name + " : " + ex.Message);

                    Console.WriteLine("Delete Failed : " + file.Name);

                    Logging.AppLogger.Error(
                        "Retention delete failed : " + file.Name,
                        ex);
                }
            }

            // The after-counts come from a fresh scan with the same prefix filter, so the
            // remaining files include protected uploads and files the policy kept.
            var after = _scanner.Scan(job.EffectiveBackupPath(settings.BackupPath));
            after = after
                .Where(x => x.Name.StartsWith(filePrefix + "_", StringComparison.OrdinalIgnoreCase))
                .ToList();
            result.RemainingFiles = after.Count;

            result.TotalSizeAfter =
                after.Sum(x => x.Size);

            result.Success = true;
        }
        catch (Exception ex)
        {
            // Only an exception outside the per-file loop, such as a scan error, marks the whole
            // run failed.
            result.Success = false;
            result.Messages.Add(ex.Message);

            Logging.AppLogger.Error(
                "Retention failed",
                ex);
        }

        // EndTime is set here on every path except the disabled early return, which sets its own.
        result.EndTime = DateTime.Now;

        Console.WriteLine("=================================");
        Console.WriteLine("Retention Finished");
        Console.WriteLine($"Deleted Files : {result.DeletedFiles}");
        Console.WriteLine($"Failed Deletes : {result.FailedDeletes}");
        Console.WriteLine($"Remaining Files : {result.RemainingFiles}");
        Console.WriteLine("Freed Space : " + FileSizeFormatter.Format(result.FreedBytes));
        Console.WriteLine($"Duration : {result.Duration}");
        Console.WriteLine("=================================");

        return result;
    }
}
