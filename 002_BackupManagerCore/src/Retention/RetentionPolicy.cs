/*
 * Picks which backup files to delete for a job. It applies count, age and total-size limits to
 * .zip and .7z archives, and can also mark every .bak file; VM jobs stop after the count limit.
 * Every rule adds to one list, so a file goes if any rule marks it, and duplicates are removed by
 * full path.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Retention;

public class RetentionPolicy
{
    public List<RetentionFileInfo> SelectFilesToDelete(BackupJob job, List<RetentionFileInfo> files)
    {
        var filesToDelete = new List<RetentionFileInfo>();

        // فقط ZIP و 7Z را برای اتخاذ تصمیم حذف لحاظ کنیم
        var zipFiles = files
            .Where(x =>
                x.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                x.Extension.Equals(".7z", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Created)
            .ToList();

        // 🔢 حداکثر تعداد فایل‌ها
        if (job.Retention.KeepLastFiles > 0)
        {
            // With KeepLastFiles set to 3 and five archives sorted newest first, the two oldest
            // are marked.
            filesToDelete.AddRange(
                zipFiles.Skip(job.Retention.KeepLastFiles));
        }

        // برای جاب‌های ماشین مجازی فقط محدودیت تعداد اعمال می‌شود.
        if (job.IsVmBackup)
        {
            return filesToDelete
                .DistinctBy(x => x.FullName)
                .ToList();
        }

        // 📅 قدمت فایل‌ها
        if (job.Retention.KeepDays > 0)
        {
            var limit = DateTime.Now.AddDays(-job.Retention.KeepDays);

            filesToDelete.AddRange(
                zipFiles.Where(x => x.Created < limit));
        }

        // 🗑️ حذف فایل‌های BAK
        if (job.Retention.DeleteBakAfterZip)
        {
            filesToDelete.AddRange(
                files.Where(x =>
                    x.Extension.Equals(
                        ".bak",
                        StringComparison.OrdinalIgnoreCase)));
        }

        // یکتا سازی اولیه
        filesToDelete = filesToDelete
            .DistinctBy(x => x.FullName)
            .ToList();

        // 💾 حداکثر حجم پشتیبان‌ها
        if (job.Retention.MaxFolderSizeGB > 0)
        {
            // The size limit counts only archives not already marked, and it drops the oldest
            // first until the rest fit. Example: with a 1 GB limit and remaining archives of 0.4,
            // 0.5 and 0.6 GB, oldest first, the total is 1.5; dropping 0.4 leaves 1.1, dropping
            // 0.5 leaves 0.6, and then it stops.
            var maxBytes =
                job.Retention.MaxFolderSizeGB *
                1024L * 1024L * 1024L;

            var alreadyMarked =
                filesToDelete
                    .Select(x => x.FullName)
                    .ToHashSet();

            var remaining = zipFiles
                .Where(x =>
                    !alreadyMarked.Contains(x.FullName))
                .OrderBy(x => x.Created)
                .ToList();

            long total =
                remaining.Sum(x => x.Size);

            foreach (var file in remaining)
            {
                if (total <= maxBytes)
                    break;

                filesToDelete.Add(file);

                total -= file.Size;
            }
        }

        return filesToDelete
            .DistinctBy(x => x.FullName)
            .ToList();
    }
}
