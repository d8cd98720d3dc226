/*
 * Works out which backup files must be restored, and in what order, to bring one database back to
 * its latest state or to a chosen moment. RestorePlanner.Build narrows the located
 * RestoreBackupFile records to that database and tries each eligible full backup, newest first.
 * For each one, TryBuildChain appends a matching differential and then a contiguous run of log
 * backups linked by their LSN ranges. The resulting RestorePlan lists the steps, how far they
 * reach and whether the target time is covered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackupManager.Core.Localization;

namespace BackupManager.Core.Sql
{
    /// <summary>
    /// One backup file located on disk.
    /// </summary>
    public class RestoreBackupFile
    {
        public string FilePath { get; set; } = "";
        public string SqlPath { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public RestoreFileKind Kind { get; set; } = RestoreFileKind.Full;
        public bool IsCopyOnly { get; set; }
        /// <summary>
        /// FirstLsn and LastLsn bound the range a file covers; logs are chained by requiring each
        /// FirstLsn to be no later than the LastLsn reached so far.
        /// </summary>
        public decimal FirstLsn { get; set; }
        public decimal LastLsn { get; set; }
        /// <summary>
        /// A differential belongs to this full when its DatabaseBackupLsn equals this
        /// CheckpointLsn.
        /// </summary>
        public decimal CheckpointLsn { get; set; }
        public decimal DatabaseBackupLsn { get; set; } // full LSN when differential
        public DateTime StartDate { get; set; }
        public DateTime FinishDate { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// Localized label for the kind; any value outside the three known kinds shows the generic
        /// unknown text.
        /// </summary>
        public string KindText => Kind switch
        {
            RestoreFileKind.Full => Loc.T("restore.kind_full"),
            RestoreFileKind.Differential => Loc.T("restore.kind_diff"),
            RestoreFileKind.Log => Loc.T("restore.kind_log"),
            _ => Loc.T("common.unknown")
        };

        public string FileName => Path.GetFileName(FilePath);
    }

    public class RestorePlan
    {
        public bool IsValid { get; set; }
        public string Message { get; set; } = "";
        public List<RestoreBackupFile> Steps { get; set; } = new();
        public DateTime? StopAt { get; set; }
        public DateTime? RestorableUntil { get; set; }
        public bool ReachesTarget { get; set; }
    }

    public class RestoreResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public Exception? Exception { get; set; }
    }

    public static class RestorePlanner
    {
        /// <summary>
        /// Picks the best full backup at/before <paramref name="stopAt"/> (or the
        /// most recent one when stopAt is null), then the highest superseding
        /// differential, then the ordered chain of transaction logs (point-in-time).
        /// </summary>
        public static RestorePlan Build(IEnumerable<RestoreBackupFile> files, string databaseName, DateTime? stopAt)
        {
            var forDb = files.Where(f => string.Equals(f.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase)).ToList();
            // With no stopAt the target is unbounded, so every full and differential passes the
            // date filters.
            var target = stopAt ?? DateTime.MaxValue;

            // Copy-only fulls are skipped, and the newest full comes first so the shortest chain
            // is tried first.
            var candidateFulls = forDb
                .Where(f => f.Kind == RestoreFileKind.Full && !f.IsCopyOnly && f.FinishDate <= target)
                .OrderByDescending(f => f.FinishDate)
                .ToList();

            if (candidateFulls.Count == 0)
            {
                return new RestorePlan
                {
                    IsValid = false,
                    StopAt = stopAt,
                    Message = stopAt == null
                        ? Loc.T("restore.no_full")
                        : Loc.T("restore.no_full_before")
                };
            }

            RestorePlan? firstValid = null;
            foreach (var fullCandidate in candidateFulls)
            {
                var attempt = TryBuildChain(fullCandidate, forDb, target, stopAt);
                // The first candidate whose chain covers the target is returned; otherwise the
                // plan from the newest full is kept, since every chain is valid and reports how
                // far it gets.
                if (attempt.IsValid && attempt.ReachesTarget)
                    return attempt;
                firstValid ??= attempt;
                if (attempt.IsValid && (firstValid == null || !firstValid.IsValid))
                    firstValid = attempt;
            }

            return firstValid!;
        }

        private static RestorePlan TryBuildChain(RestoreBackupFile full, List<RestoreBackupFile> all, DateTime target, DateTime? stopAt)
        {
            var steps = new List<RestoreBackupFile> { full };
            decimal cursorLsn = full.LastLsn;
            DateTime restorableUntil = full.FinishDate;

            // latest differential based on that full
            var diff = all
                .Where(f => f.Kind == RestoreFileKind.Differential &&
                            f.DatabaseBackupLsn == full.CheckpointLsn &&
                            f.FinishDate <= target)
                .OrderByDescending(f => f.FinishDate)
                .FirstOrDefault();

            if (diff != null)
            {
                steps.Add(diff);
                cursorLsn = diff.LastLsn;
                restorableUntil = diff.FinishDate;
            }

            // ordered chain of logs after the cursor
            bool usedAnyLog = false;
            // Without stopAt any chain counts as reaching the target, and every contiguous log is
            // added.
            bool reached = stopAt == null;

            // Logs are not date-filtered; only those extending beyond the cursor are kept, sorted
            // by start LSN. Example: with the cursor at 100 and logs 90–150, 150–200 and 210–260,
            // the first two are taken (cursor 200) and the loop stops at the gap before 210.
            var logs = all
                .Where(f => f.Kind == RestoreFileKind.Log && f.LastLsn > cursorLsn)
                .OrderBy(f => f.FirstLsn)
                .ToList();

            foreach (var log in logs)
            {
                // a duplicate or overlapping log already covered by the logs taken is skipped
                if (log.LastLsn <= cursorLsn)
                    continue;

                // a log whose range starts after the cursor means there's a gap
                if (log.FirstLsn > cursorLsn)
                    break;

                steps.Add(log);
                usedAnyLog = true;
                cursorLsn = log.LastLsn;
                restorableUntil = log.FinishDate;

                // The first log finishing at or after stopAt covers the requested moment, so later
                // logs are not needed.
                if (stopAt != null && log.FinishDate >= stopAt.Value)
                {
                    reached = true;
                    break;
                }
            }

            // Without a covering log, the target still counts as reached when the last restored
            // file finished at or after stopAt, for example a full that finished exactly at
            // stopAt.
            if (stopAt != null && !reached && restorableUntil >= stopAt.Value)
                reached = true;

            // The message is empty when the target is covered; otherwise it reports the time the
            // chain actually reaches.
            var message = reached ? "" : Loc.F("restore.chain_short", restorableUntil);

            // StopAt is kept only when logs are in the chain; otherwise the restore ends at the
            // full or differential's finish time.
            return new RestorePlan
            {
                IsValid = true,
                Steps = steps,
                StopAt = usedAnyLog ? stopAt : null,
                RestorableUntil = restorableUntil,
                ReachesTarget = reached,
                Message = message
            };
        }
    }
}
