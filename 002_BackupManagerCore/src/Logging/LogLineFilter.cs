/*
 * Keeps only the log records that concern backup jobs. A line that starts with four digits and a
 * dash starts a record, and it decides by itself whether that record is kept. The decision is a
 * case-insensitive match against the marker substrings, and the record's continuation lines follow
 * it. Stack-frame lines inside kept records are dropped.
 */
namespace BackupManager.Core.Logging;







public static class LogLineFilter
{
    private static readonly string[] JobMarkers =
        ["задани", "копиров", "копия", "копии", "архив", "восстановлен", "хранилищ", "расписани"];








    /// <summary>
    /// Lines before the first record start are dropped because keepingRecord starts false. For
    /// example, take a record start containing "архив", then "  at X.Y()", then "detail", then a
    /// record start with no marker. Only the first and third lines are kept.
    /// </summary>
    public static IReadOnlyList<string> KeepJobRecords(IReadOnlyList<string> lines)
    {
        List<string> kept = new(lines.Count);
        bool keepingRecord = false;
        foreach (string line in lines) {
            if (IsRecordStart(line)) {
                keepingRecord = IsAboutJobs(line);
                if (keepingRecord) {
                    kept.Add(line);
                }
            } else if (keepingRecord && !IsStackFrame(line)) {
                kept.Add(line);
            }
        }

        return kept;
    }





    public static bool IsRecordStart(string line) =>
        line.Length >= 10 && char.IsAsciiDigit(line[0]) && char.IsAsciiDigit(line[1]) &&
        char.IsAsciiDigit(line[2]) && char.IsAsciiDigit(line[3]) && line[4] == '-';





    public static bool IsStackFrame(string line)
    {
        string trimmed = line.TrimStart();
        // An inner-exception line begins with "--->". It would otherwise match the "---" test
        // below, so it is not treated as a frame.
        if (trimmed.StartsWith("--->", StringComparison.Ordinal)) {
            return false;
        }

        return trimmed.StartsWith("at ", StringComparison.Ordinal) ||
               trimmed.StartsWith("---", StringComparison.Ordinal);
    }

    private static bool IsAboutJobs(string line) =>
        JobMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
