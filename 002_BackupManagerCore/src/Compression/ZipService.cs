/*
 * Compresses a single file, or a whole folder tree, into one archive in a destination folder. A
 * format of "7z" goes to SevenZipService when it is available. Otherwise, a password selects
 * AES-256 ZIP through DotNetZip, and no password selects System.IO.Compression. An optional
 * RunHandle receives phase, item and byte progress, and it is polled for cancellation between
 * buffers. Every path ends in FinalizeOutput, which may split the result into numbered parts. On
 * cancellation the partly written ZIP set is deleted; other errors are logged and rethrown.
 */
using System.IO.Compression;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Utils;
using Ionic.Zip;

namespace BackupManager.Core.Compression;

public class ZipService
{
    private const int CopyBufferSize = 1024 * 1024; // 1 MB

    public string Compress(string sourceFile, string destinationFolder,
        int level = 5, string? password = null, RunHandle? run = null, ZipSplitOptions? split = null, string format = "zip")
    {
        // Stays null until the ZIP path is known, so a cancellation in the 7z branch, or before
        // any output exists, makes TryDelete do nothing.
        string? destinationZip = null;
        try
        {
            if (!File.Exists(sourceFile))
                throw new FileNotFoundException("Source file not found", sourceFile);

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            if (UseSevenZip(format))
            {
                var sevenZipFile = Path.Combine(destinationFolder, Path.GetFileNameWithoutExtension(sourceFile) + ".7z");
                // The 7z name carries no timestamp, so an earlier output with the same name, and
                // its parts, are deleted first.
                ZipPartHelper.DeleteSet(sevenZipFile);
                long sevenZipTotal = new FileInfo(sourceFile).Length;
                run?.SetPhase(RunPhase.Compressing, true, Path.GetFileName(sourceFile), sevenZipTotal);
                run?.SetItems(0, 1);
                run?.CheckPoint();
                try { SevenZipService.CompressFile(sourceFile, sevenZipFile, level, password, run); }
                catch { TryDelete(sevenZipFile); throw; }
                run?.SetItems(1, 1);
                return FinalizeOutput(sevenZipFile, split, run);
            }

            // The archive is named after the source without its extension, for example "db.bak" →
            // "db.zip", so each run replaces the previous one.
            var zipFile = Path.Combine(destinationFolder,
                Path.GetFileNameWithoutExtension(sourceFile) + ".zip");
            destinationZip = zipFile;

            if (File.Exists(zipFile))
                File.Delete(zipFile);
            // Also removes .00N parts left by an earlier split run, which GetParts would otherwise
            // list as part of the new set.
            ZipPartHelper.DeleteSet(zipFile);

            long total = new FileInfo(sourceFile).Length;
            run?.SetPhase(RunPhase.Compressing, true, Path.GetFileName(sourceFile), total);
            run?.SetItems(0, 1);
            run?.CheckPoint();

            if (!string.IsNullOrEmpty(password))
            {
                CreateEncryptedZip(zipFile, level, password, zip => zip.AddFile(sourceFile, ""), run, total);
                run?.SetItems(1, 1);
                return FinalizeOutput(zipFile, split, run);
            }

            var compressionLevel = MapLevel(level);
            using (var archive = System.IO.Compression.ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                long done = 0;
                AddFileEntry(archive, sourceFile, Path.GetFileName(sourceFile), compressionLevel, run, total, ref done);
            }
            run?.SetItems(1, 1);

            return FinalizeOutput(zipFile, split, run);
        }
        catch (OperationCanceledException)
        {
            TryDelete(destinationZip);
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Compression failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Builds an AES-256 ZIP with DotNetZip, using Zip64 only when sizes need it. Entries are added
    /// before Save, and progress comes from SaveProgress, which fires during Save.
    /// </summary>
    private static void CreateEncryptedZip(string zipFile, int level, string password,
        Action<Ionic.Zip.ZipFile> addContent, RunHandle? run, long totalBytes)
    {
        using var zip = new Ionic.Zip.ZipFile();
        zip.Password = password;
        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
        zip.CompressionLevel = MapIonicLevel(level);
        zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
        addContent(zip);
        if (run != null)
        {
            long completed = 0;
            zip.SaveProgress += (_, e) =>
            {
                // A cancellation is turned into e.Cancel to stop the save. The IsCancelled check
                // after Save then throws it to the caller.
                try { run.CheckPoint(); }
                catch (OperationCanceledException) { e.Cancel = true; return; }
                switch (e.EventType)
                {
                    case ZipProgressEventType.Saving_BeforeWriteEntry when e.CurrentEntry != null:
                        run.SetDetail(e.CurrentEntry.FileName);
                        break;
                    case ZipProgressEventType.Saving_EntryBytesRead:
                        // Reports the bytes of finished entries plus the current entry's bytes
                        // read so far. With a 10 MB entry done and 2 MB read of the next one, 12
                        // MB is reported.
                        run.Report(completed + e.BytesTransferred, totalBytes);
                        break;
                    case ZipProgressEventType.Saving_AfterWriteEntry:
                        if (e.CurrentEntry != null && !e.CurrentEntry.IsDirectory)
                            completed += e.CurrentEntry.UncompressedSize;
                        run.Report(completed, totalBytes);
                        run.SetItems(e.EntriesSaved, e.EntriesTotal);
                        break;
                }
            };
        }
        zip.Save(zipFile);
        if (run != null && run.IsCancelled)
            throw new OperationCanceledException(run.Token);
    }

    /// <summary>
    /// Levels map in bands: 0 or below to none, 1–3 to fastest, 4–7 to default and 8 or above to
    /// best. The default level 5 gives Default, and MapLevel uses the same bands.
    /// </summary>
    private static Ionic.Zlib.CompressionLevel MapIonicLevel(int level) => level switch
    {
        <= 0 => Ionic.Zlib.CompressionLevel.None,
        <= 3 => Ionic.Zlib.CompressionLevel.BestSpeed,
        <= 7 => Ionic.Zlib.CompressionLevel.Default,
        _ => Ionic.Zlib.CompressionLevel.BestCompression
    };

    private static System.IO.Compression.CompressionLevel MapLevel(int level) => level switch
    {
        <= 0 => System.IO.Compression.CompressionLevel.NoCompression,
        <= 3 => System.IO.Compression.CompressionLevel.Fastest,
        <= 7 => System.IO.Compression.CompressionLevel.Optimal,
        _ => System.IO.Compression.CompressionLevel.SmallestSize
    };

    public string CompressFolder(string sourceFolder, string destinationFolder,
        string baseFileName, int level = 5, string? password = null, RunHandle? run = null, ZipSplitOptions? split = null, string format = "zip")
    {
        baseFileName = Helpers.GetSafeFileName(baseFileName ?? "");
        string? destinationZip = null;
        try
        {
            if (!Directory.Exists(sourceFolder))
                throw new DirectoryNotFoundException(Loc.F("engine.source_not_found", sourceFolder));

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            if (UseSevenZip(format))
            {
                var sevenZipFile = Path.Combine(destinationFolder,
                    $"{baseFileName}_{DateTime.Now:yyyy-MM-dd_HHmmss}.7z");
                run?.SetPhase(RunPhase.Compressing, true, sourceFolder, 0);
                run?.CheckPoint();
                try { SevenZipService.CompressFolder(sourceFolder, sevenZipFile, level, password, run); }
                catch { TryDelete(sevenZipFile); throw; }
                return FinalizeOutput(sevenZipFile, split, run);
            }

            // The local time, down to the second, gives each run its own file. A second run within
            // the same second overwrites the first one through the delete below.
            var zipFile = Path.Combine(destinationFolder,
                $"{baseFileName}_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");
            destinationZip = zipFile;

            if (File.Exists(zipFile))
                File.Delete(zipFile);

            long total = 0;
            long fileCount = 0;
            // The tree is scanned first only when progress is being watched, so progress can be
            // reported against real file and byte totals. A file whose length throws an
            // IOException counts as 0 bytes.
            if (run != null)
            {
                run.SetPhase(RunPhase.Scanning, false, sourceFolder, 0);
                foreach (var path in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    fileCount++;
                    try { total += new FileInfo(path).Length; } catch (IOException) { }
                    // Only every 2048th file (mask 0x7FF) checks for cancellation and publishes
                    // the running count, which keeps the scan cheap.
                    if ((fileCount & 0x7FF) == 0)
                    {
                        run.Token.ThrowIfCancellationRequested();
                        run.SetItems(fileCount, 0);
                    }
                }
                run.Token.ThrowIfCancellationRequested();
                run.SetPhase(RunPhase.Compressing, true, "", total);
                run.SetItems(0, fileCount);
            }

            if (!string.IsNullOrEmpty(password))
            {
                // total is 0 when no RunHandle was given, because the scan was skipped.
                CreateEncryptedZip(zipFile, level, password, zip => zip.AddDirectory(sourceFolder), run, total);
                return FinalizeOutput(zipFile, split, run);
            }

            if (run == null)
            {
                // With no RunHandle, the framework builds the archive in one call. Entries are
                // relative to the folder, and there is no entry for the base directory.
                System.IO.Compression.ZipFile.CreateFromDirectory(sourceFolder, zipFile, MapLevel(level), false);
                return FinalizeOutput(zipFile, split, run);
            }

            // Cancellable streaming path; files were counted above so progress is reported against real totals.
            var compressionLevel = MapLevel(level);
            using (var archive = System.IO.Compression.ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                long done = 0;
                long filesDone = 0;
                // The tree is enumerated a second time, so files added or removed since the scan
                // change the real counts but not the totals.
                foreach (var path in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    var entryName = Path.GetRelativePath(sourceFolder, path).Replace('\\', '/');
                    run.SetDetail(entryName);
                    AddFileEntry(archive, path, entryName, compressionLevel, run, total, ref done);
                    filesDone++;
                    run.SetItems(filesDone, fileCount);
                }
                // Explicit entries for empty directories so a restore recreates them.
                foreach (var dir in Directory.EnumerateDirectories(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    // Only empty directories get an entry; other directories are implied by the
                    // files inside them.
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) continue;
                    run.Token.ThrowIfCancellationRequested();
                    archive.CreateEntry(Path.GetRelativePath(sourceFolder, dir).Replace('\\', '/') + "/");
                }
            }

            return FinalizeOutput(zipFile, split, run);
        }
        catch (OperationCanceledException)
        {
            TryDelete(destinationZip);
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Folder compression failed: " + sourceFolder, ex);
            throw;
        }
    }

    /// <summary>
    /// Streams one file into a new entry in 1 MB buffers. done is shared by reference across calls,
    /// so progress for a folder adds up over all its files.
    /// </summary>
    private static void AddFileEntry(ZipArchive archive, string filePath, string entryName,
        System.IO.Compression.CompressionLevel level, RunHandle? run, long totalBytes, ref long done)
    {
        var entry = archive.CreateEntry(entryName, level);
        entry.LastWriteTime = ClampZipTime(File.GetLastWriteTime(filePath));
        // Write sharing also lets files that are still open for writing elsewhere, such as live
        // logs, be read, though their content may change during the copy.
        using var inEntry = entry.Open();
        // FileShare.Delete allows rename/delete by another process while open, without hard locking
        using var input = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, CopyBufferSize, FileOptions.SequentialScan);
        var buffer = new byte[CopyBufferSize];
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked before each write, so a cancellation leaves the entry partly written; the
            // caller's catch then deletes the archive.
            run?.CheckPoint();
            inEntry.Write(buffer, 0, n);
            done += n;
            run?.Report(done, totalBytes);
        }
    }

    /// <summary>
    /// ZIP timestamps only cover 1980–2107; times outside that range are clamped.
    /// </summary>
    private static DateTimeOffset ClampZipTime(DateTime time)
    {
        // The input is in local time. An out-of-range year is replaced by the range's first or
        // last day at offset zero, while in-range times keep the local offset.
        if (time.Year < 1980) return new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        if (time.Year > 2107) return new DateTimeOffset(2107, 12, 31, 0, 0, 0, TimeSpan.Zero);
        return new DateTimeOffset(time);
    }

    /// <summary>
    /// A null path is passed to DeleteSet, which returns without doing anything. Otherwise the
    /// archive and any of its parts are removed.
    /// </summary>
    private static void TryDelete(string? path) => ZipPartHelper.DeleteSet(path!);

    private static bool UseSevenZip(string format)
    {
        if (!string.Equals(format, "7z", StringComparison.OrdinalIgnoreCase)) return false;
        if (SevenZipService.IsAvailable) return true;
        AppLogger.Warning("7z selected but 7za.exe/7z.exe not found; falling back to ZIP.");
        return false;
    }

    private static string FinalizeOutput(string zipFile, ZipSplitOptions? split, RunHandle? run)
    {
        if (split == null || split.PartBytes <= 0) return zipFile;
        long total = new FileInfo(zipFile).Length;
        // Split only when the file exceeds both the split threshold and the part size.
        if (total <= split.ThresholdBytes || total <= split.PartBytes) return zipFile;

        // For example, with a 100 MB threshold and 50 MB parts, a 120 MB archive becomes parts of
        // 50, 50 and 20 MB, while an 80 MB archive stays whole.
        var parts = ZipPartHelper.Split(zipFile, split.PartBytes, run);
        AppLogger.Info($"Zip split into {parts.Count} parts: {Path.GetFileName(zipFile)}");
        // Callers get the .001 path, from which ZipPartHelper.GetParts finds the rest of the set.
        return parts[0];
    }
}
