/*
 * Recognises multi-part archives named like x.zip.001 or x.7z.001 and handles each one as a single
 * set. A regex yields the base name and the part number. GetParts lists a set on disk in numeric
 * order, and TotalSize, DeleteSet and Join build on it. Split cuts a finished archive into parts
 * and deletes the source. The retention helpers group parts so that a set is kept or dropped as a
 * whole.
 */
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;

namespace BackupManager.Core.Compression;

/// <summary>
/// گروه‌بندی فایل‌های چندبخشی: <code>file.zip.001</code>، <code>.002</code> و غیره.
/// </summary>
public static class ZipPartHelper
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Matches only the bare file name, ignoring case: "db.ZIP.012" gives base "db.ZIP" and n
    /// "012", while "db.zip.01" (two digits) and "db.rar.001" do not match.
    /// </summary>
    private static readonly Regex PartRegex = new(
        @"^(?<base>.+\.(?:zip|7z))\.(?<n>\d{3,})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsPartFile(string fileName) => PartRegex.IsMatch(Path.GetFileName(fileName));

    public static bool IsFirstPart(string fileName)
    {
        var m = PartRegex.Match(Path.GetFileName(fileName));
        return m.Success && int.Parse(m.Groups["n"].Value) == 1;
    }

    /// <summary>
    /// کلید گروه (<c>x.zip.001</c> → <c>x.zip</c>). فایل‌های عادی خودِ نام‌شان را برمی‌گردانند،
    /// بنابراین SetKey ایمن است برای اولویت‌بندی فایل‌های تک‌بخشی و بخش‌بندی‌شده.
    /// </summary>
    public static string SetKey(string fileName)
    {
        var name = Path.GetFileName(fileName);
        var m = PartRegex.Match(name);
        return m.Success ? m.Groups["base"].Value : name;
    }

    /// <summary>
    /// همه بخش‌های مجموعه مربوط به هر فایل‌نامی (base یا بخش) که بدهیم، به ترتیب شماره؛ فایل عادی تک‌بخشی همان را برمی‌گرداند.
    /// </summary>
    public static List<string> GetParts(string anyPath)
    {
        var name = Path.GetFileName(anyPath);
        var m = PartRegex.Match(name);
        // A name that is not a part is returned as given, without checking that the file exists.
        if (!m.Success) return new List<string> { anyPath };

        var dir = Path.GetDirectoryName(anyPath);
        if (string.IsNullOrEmpty(dir)) dir = ".";
        var baseName = m.Groups["base"].Value;
        var items = new List<(int, string)>();
        // The wildcard is only a coarse filter. "x.zip.zip.001" also matches "x.zip.*", but its
        // regex base is "x.zip.zip", so the base check below drops it.
        foreach (var f in Directory.EnumerateFiles(dir, baseName + ".*"))
        {
            var mm = PartRegex.Match(Path.GetFileName(f));
            if (mm.Success && string.Equals(mm.Groups["base"].Value, baseName, StringComparison.OrdinalIgnoreCase))
                items.Add((int.Parse(mm.Groups["n"].Value), f));
        }
        if (items.Count == 0) return new List<string> { anyPath };
        // Parts are sorted by their parsed number, not by text, so .1000 comes after .999.
        return items.OrderBy(x => x.Item1).Select(x => x.Item2).ToList();
    }

    public static long TotalSize(string anyPath) =>
        GetParts(anyPath).Sum(p => File.Exists(p) ? new FileInfo(p).Length : 0L);

    /// <summary>حذف فایل اصلی + همه بخش‌هایش (اگر بخشی بود).</summary>
    public static void DeleteSet(string anyPath)
    {
        if (string.IsNullOrEmpty(anyPath)) return;
        try
        {
            // base می‌تواند فایل اشتراکی/بدون دسترسی باشد؛ به عملیات نهایی فساد نزنیم.
            var m = PartRegex.Match(Path.GetFileName(anyPath));
            var baseFull = m.Success ? Path.Combine(Path.GetDirectoryName(anyPath) ?? "", m.Groups["base"].Value) : anyPath;
            var dir = Path.GetDirectoryName(baseFull);
            if (string.IsNullOrEmpty(dir)) dir = ".";
            if (!Directory.Exists(dir)) return;
            if (File.Exists(baseFull)) File.Delete(baseFull);
            // A synthetic .001 name lets GetParts find the set. If baseFull lacks a .zip or .7z
            // ending, that name fails the regex and IsPartFile skips it, so only the base file is
            // deleted.
            foreach (var p in GetParts(baseFull + ".001"))
            {
                if (IsPartFile(p) && File.Exists(p)) File.Delete(p);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// بخش‌بندی یک فایل zip در دیسک به قطعاتی حداکثر partBytes (اولی .001، ... ). فایل اصلی پس از موفقیت حذف می‌شود.
    /// </summary>
    public static List<string> Split(string zipFile, long partBytes, RunHandle? run = null)
    {
        if (partBytes <= 0) throw new ArgumentOutOfRangeException(nameof(partBytes));
        long total = new FileInfo(zipFile).Length;
        var parts = new List<string>();
        try
        {
            run?.SetPhase(RunPhase.Compressing, true, Loc.F("zip.splitting", Path.GetFileName(zipFile)), total);
            using var input = new FileStream(zipFile, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            var buffer = new byte[BufferSize];
            long sourceDone = 0;
            int index = 0;
            // Each outer pass opens the next part, and the inner loop fills it up to partBytes. A
            // 2.5 MiB file with 1 MiB parts gives .001 and .002 of 1 MiB each and .003 of 0.5 MiB.
            while (sourceDone < total)
            {
                index++;
                // D3 pads to three digits (1 → "001") and grows past 999 ("1000"), which the
                // regex's \d{3,} still accepts.
                var partPath = zipFile + "." + index.ToString("D3");
                // The path is recorded before the part is created, so the catch also deletes a
                // part that was only partly written.
                parts.Add(partPath);
                using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
                long inPart = 0;
                while (inPart < partBytes)
                {
                    // A cancellation thrown here reaches the catch, which deletes every part
                    // written so far and rethrows. The source archive is still intact at that
                    // point.
                    run?.CheckPoint();
                    int toRead = (int)Math.Min(buffer.Length, partBytes - inPart);
                    int n = input.Read(buffer, 0, toRead);
                    if (n <= 0) break;
                    output.Write(buffer, 0, n);
                    inPart += n;
                    sourceDone += n;
                    run?.Report(sourceDone, total);
                }
            }
            // The source handle has to be closed before File.Delete runs. The using declaration
            // would only close it at the end of the scope.
            input.Dispose();
            // The source is removed only after all parts are written. If this delete fails, the
            // catch removes the parts, which leaves just the original.
            File.Delete(zipFile);
            return parts;
        }
        catch
        {
            foreach (var p in parts)
            {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// ادغام همه بخش‌های یک مجموعه (از <see cref="GetParts(string)"/>) به یک فایل مقصد.
    /// </summary>
    public static void Join(string firstPart, string targetZip)
    {
        var parts = GetParts(firstPart);
        // FileMode.Create truncates an existing target, and the parts are then appended in numeric
        // order.
        using var dest = new FileStream(targetZip, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
        foreach (var p in parts)
        {
            using var input = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            input.CopyTo(dest, BufferSize);
        }
    }

    /// <summary>
    /// Groups files by set key, ignoring case, so a set's parts and a plain archive of the same
    /// name count as one group. Groups are ranked by their newest member's modified time, the
    /// keepLastSets newest are skipped, and every file of the remaining groups is returned. With
    /// sets A, B and C from newest to oldest and keepLastSets 2, C's files are returned. A negative
    /// count keeps nothing.
    /// </summary>
    public static List<T> SelectOldSetsToDelete<T>(
        IEnumerable<T> files,
        Func<T, string> getName,
        Func<T, DateTime> getModified,
        int keepLastSets)
    {
        return files
            .GroupBy(f => SetKey(getName(f)), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Max(getModified))
            .Skip(Math.Max(0, keepLastSets))
            .SelectMany(g => g)
            .ToList();
    }

    /// <summary>
    /// بخش‌های هر مجموعهٔ چندبخشی را به یک ردیف «پک‌شده» تبدیل می‌کند — مجموع حجم و جدیدترین زمان؛
    /// <paramref name="members"/> بخش‌های هر ردیف را با کلید مسیر بخش اول نگه می‌دارد.
    /// </summary>
    public static List<RetentionFileInfo> CollapseSets(
        IEnumerable<RetentionFileInfo> files,
        out Dictionary<string, List<RetentionFileInfo>> members)
    {
        members = new Dictionary<string, List<RetentionFileInfo>>(StringComparer.OrdinalIgnoreCase);
        var singles = new List<RetentionFileInfo>();
        var bySet = new Dictionary<string, List<RetentionFileInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            if (!IsPartFile(f.Name))
            {
                singles.Add(f);
                continue;
            }
            // The key includes the folder, so sets with the same name in different folders stay
            // separate.
            var key = Path.Combine(Path.GetDirectoryName(f.FullName) ?? "", SetKey(f.Name));
            if (!bySet.TryGetValue(key, out var list)) bySet[key] = list = new List<RetentionFileInfo>();
            list.Add(f);
        }
        foreach (var (setPath, groupParts) in bySet)
        {
            // Parts are sorted by name, so with three-digit numbers .001 comes first. Its path
            // becomes the packed row's FullName and the members key, while Name is the set key,
            // such as "x.zip".
            var ordered = groupParts.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var first = ordered[0];
            // For example, parts of 50 and 20 MB become one 70 MB row.
            var packed = new RetentionFileInfo
            {
                Name = Path.GetFileName(setPath),
                FullName = first.FullName,
                Extension = Path.GetExtension(setPath),
                Size = ordered.Sum(f => f.Size),
                Created = ordered.Max(f => f.Created),
                Modified = ordered.Max(f => f.Modified)
            };
            singles.Add(packed);
            members[first.FullName] = ordered;
        }
        return singles;
    }
}
