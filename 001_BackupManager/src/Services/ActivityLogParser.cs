/*
 * Builds a list of activity entries from the text log. It reads the whole file and matches each
 * line that has a bracketed timestamp prefix against the start, finish, failure and cancel
 * patterns, in that order. The first pattern that matches makes one entry, lines matching none are
 * dropped, and the list is returned newest first. Messages are localized while parsing, so a list
 * read before a language switch keeps the old language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BackupManager.Core.Services;

namespace BackupManager.Services
{
    public class ActivityEntry
    {
        public DateTime Timestamp { get; set; }
        public string JobName { get; set; } = "";
        public ActivityKind Kind { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Reconstitue un journal d'activité structuré à partir du log texte existant
    /// (<see cref="BackupLog.FilePath"/>). Lecture seule :
    /// on ne modifie pas le fichier de log, on l'interprète seulement pour l'affichage.
    /// </summary>
    public static class ActivityLogParser
    {
        private static readonly Regex LinePattern = new(@"^\[(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\] (?<rest>.*)$", RegexOptions.Compiled);
        /// <summary>
        /// The lazy name and the optional " (planifiée)" group strip that suffix from the name. So
        /// "=== Docs (planifiée) : C:\a -&gt; D:\b (miroir) ===" gives the name Docs and the mode
        /// miroir.
        /// </summary>
        private static readonly Regex StartPattern = new(@"^=== (?<name>.+?)(?: \(planifiée\))? : .+ -> .+ \((?<mode>\w+)\) ===$", RegexOptions.Compiled);
        private static readonly Regex FinishPattern = new(@"^--- Terminé : (?<name>.+) \(code robocopy (?<code>\d+)\) ---$", RegexOptions.Compiled);
        /// <summary>
        /// The lazy name ends at the first " : ", so a message that contains colons stays whole in
        /// msg.
        /// </summary>
        private static readonly Regex FailPattern = new(@"^--- Échec : (?<name>.+?) : (?<msg>.+) ---$", RegexOptions.Compiled);
        private static readonly Regex CancelPattern = new(@"^--- Annulé : (?<name>.+) ---$", RegexOptions.Compiled);

        public static List<ActivityEntry> ReadAll()
        {
            var entries = new List<ActivityEntry>();
            if (!File.Exists(BackupLog.FilePath)) return entries;

            string[] lines;
            try
            {
                // FileShare.ReadWrite lets the file open even while another handle has it open for
                // writing.
                using var fs = new FileStream(BackupLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                lines = reader.ReadToEnd().Split('\n');
            }
            catch
            {
                // Any read error returns an empty list rather than a partial one.
                return entries;
            }

            foreach (var raw in lines)
            {
                // Splitting on '\n' and then trimming '\r' handles both LF and CRLF line endings.
                var line = raw.TrimEnd('\r');
                var match = LinePattern.Match(line);
                if (!match.Success) continue;

                var ts = DateTime.ParseExact(match.Groups["ts"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                string rest = match.Groups["rest"].Value;

                var start = StartPattern.Match(rest);
                if (start.Success)
                {
                    // Only the mode word "miroir" maps to the mirror label; any other word is
                    // shown as additive.
                    string modeKey = start.Groups["mode"].Value == "miroir" ? "Activity_Mirror" : "Activity_Additive";
                    entries.Add(new ActivityEntry
                    {
                        Timestamp = ts,
                        JobName = start.Groups["name"].Value,
                        Kind = ActivityKind.Info,
                        Message = string.Format(Loc.T("Activity_Started"), Loc.T(modeKey)),
                    });
                    continue;
                }

                var finish = FinishPattern.Match(rest);
                if (finish.Success)
                {
                    int code = int.Parse(finish.Groups["code"].Value);
                    // Robocopy exit codes below 8 count as success and codes of 8 or more as
                    // errors. Code 1 gives Success, while code 16 gives Danger with the code in
                    // the message.
                    bool success = code < 8;
                    entries.Add(new ActivityEntry
                    {
                        Timestamp = ts,
                        JobName = finish.Groups["name"].Value,
                        Kind = success ? ActivityKind.Success : ActivityKind.Danger,
                        Message = success ? Loc.T("Activity_Success") : string.Format(Loc.T("Activity_ErrorCode"), code),
                    });
                    continue;
                }

                var fail = FailPattern.Match(rest);
                if (fail.Success)
                {
                    // The failure message is copied from the log as written and is not localized.
                    entries.Add(new ActivityEntry
                    {
                        Timestamp = ts,
                        JobName = fail.Groups["name"].Value,
                        Kind = ActivityKind.Danger,
                        Message = fail.Groups["msg"].Value,
                    });
                    continue;
                }

                var cancel = CancelPattern.Match(rest);
                if (cancel.Success)
                {
                    entries.Add(new ActivityEntry
                    {
                        Timestamp = ts,
                        JobName = cancel.Groups["name"].Value,
                        Kind = ActivityKind.Warning,
                        Message = Loc.T("Activity_Cancelled"),
                    });
                }
            }

            // Sorts newest first. List.Sort is not stable, so entries with the same second may
            // swap order.
            entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            return entries;
        }
    }
}
