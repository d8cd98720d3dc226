/*
 * Lists the files directly inside one folder, not its subfolders, as retention records with name,
 * extension, size and local creation and write times. A missing folder gives an empty list rather
 * than an error.
 */
using BackupManager.Core.Models;

namespace BackupManager.Core.Retention;

public class RetentionScanner
{
    public List<RetentionFileInfo> Scan(string folder)
    {
        var result = new List<RetentionFileInfo>();

        if (!Directory.Exists(folder))
            return result;

        foreach (var file in Directory.GetFiles(folder))
        {
            var info = new FileInfo(file);

            result.Add(new RetentionFileInfo
            {
                Name = info.Name,
                FullName = info.FullName,
                Extension = info.Extension,
                Size = info.Length,
                Created = info.CreationTime,
                Modified = info.LastWriteTime
            });
        }

        return result;
    }
}
