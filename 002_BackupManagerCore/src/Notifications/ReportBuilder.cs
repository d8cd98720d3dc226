/*
 * Turns a BackupResult into notification text or a PNG card. Text reports choose a custom
 * template, or the built-in default when the custom one is blank. The template is then filled from
 * a token dictionary built by BuildBackupTokens or BuildUploadTokens and tidied in Render. Image
 * cards reuse the same token dictionaries, copy selected values into named fields and pass them to
 * ReportImageRenderer through TryRenderImage, which yields null instead of throwing. The preview
 * methods run these same paths on made-up sample results.
 */
using System.Text;
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Notifications;

public static class ReportBuilder
{
    #region Public API

    /// <summary>Backup/VM-export report (text). Picks success/failure template from <paramref name="result"/>.</summary>
    public static string BackupReport(BackupResult result, NotificationTemplates? templates = null, string centerCode = "", string centerName = "")
    {
        // Success decides which of the two templates is used. A null templates object or a blank
        // custom template falls back to the matching default.
        var template = result.Success
            ? PickTemplate(templates?.BackupSuccess, DefaultTemplates.BackupSuccess)
            : PickTemplate(templates?.BackupFailed, DefaultTemplates.BackupFailed);

        return Render(template, BuildBackupTokens(result, centerCode, centerName));
    }

    /// <summary>Mid-stage report sent from the VM backup pipeline, using the built-in stage templates.</summary>
    public static string VmStageReport(BackupResult result, string centerCode = "", string centerName = "")
    {
        // Stage reports always use the built-in stage templates, so edits made in
        // NotificationTemplates never affect them.
        return Render(
            result.Success ? DefaultTemplates.VmStageSuccess : DefaultTemplates.VmStageFailed,
            BuildBackupTokens(result, centerCode, centerName));
    }

    /// <summary>FTP/SFTP upload report (text). Adds file size and server response.</summary>
    public static string UploadReport(BackupResult result, NotificationTemplates? templates = null, string centerCode = "", string centerName = "")
    {
        // The choice depends on UploadSuccess, not Success, so a successful backup can still
        // produce the failed-upload text.
        var template = result.UploadSuccess
            ? PickTemplate(templates?.UploadSuccess, DefaultTemplates.UploadSuccess)
            : PickTemplate(templates?.UploadFailed, DefaultTemplates.UploadFailed);

        return Render(template, BuildUploadTokens(result, centerCode, centerName));
    }

    /// <summary>Preview for the settings UI's live preview. Renders the template against a sample result.</summary>
    public static string PreviewBackupReport(string? template, bool success, string centerCode = "", string centerName = "")
    {
        // A null or whitespace template previews as the default, which is the same template a real
        // send would use.
        var pick = PickTemplate(template, success ? DefaultTemplates.BackupSuccess : DefaultTemplates.BackupFailed);
        // The sample result has fixed file details and start and end times four minutes apart, so
        // {Duration} shows about 00:04:00.
        return Render(pick, BuildBackupTokens(SampleBackupResult(success), centerCode, centerName));
    }

    /// <summary>Same preview for upload templates.</summary>
    public static string PreviewUploadReport(string? template, bool success, string centerCode = "", string centerName = "")
    {
        var pick = PickTemplate(template, success ? DefaultTemplates.UploadSuccess : DefaultTemplates.UploadFailed);
        // Upload tokens stamp {Date} with the current time, so the preview date is the moment the
        // preview is rendered.
        return Render(pick, BuildUploadTokens(SampleUploadResult(success), centerCode, centerName));
    }

    /// <summary>PNG card for a backup/VM-export result. Returns null on failure/non-Windows — caller should fall back to text.</summary>
    public static byte[]? BackupImage(BackupResult result, string centerCode = "", string centerName = "") => TryRenderImage(() =>
    {
        // The indexer lookups below throw if a key is missing from the token dictionary.
        // TryRenderImage catches that exception, logs it and returns null.
        var variables = BuildBackupTokens(result, centerCode, centerName);
        // With no retention data this field shows "-". Otherwise it is a localized line built from
        // RemainingFiles, which is 6 for the success sample.
        var retention = result.Retention == null ? "-" : Loc.F("notif.img_retention_kept", result.Retention.RemainingFiles);
        // Duration is formatted again from the raw start and end times, so it matches the
        // {Duration} token.
        var fields = new Dictionary<string, string>
        {
            ["Status"] = variables["{StatusText}"],
            ["CenterCode"] = variables["{CenterCode}"],
            ["CenterName"] = variables["{CenterName}"],
            ["Database"] = variables["{DatabaseName}"],
            ["JobKind"] = variables["{JobTitle}"],
            ["TargetLabel"] = variables["{TargetLabel}"],
            ["Hypervisor"] = variables["{Hypervisor}"],
            ["Stage"] = variables["{ErrorStage}"],
            ["Error"] = variables["{ErrorMessage}"],
            ["ErrorInterpretation"] = variables["{ErrorInterpretation}"],
            ["LogExcerpt"] = variables["{LogExcerpt}"],
            ["StartTime"] = variables["{StartTime}"],
            ["File"] = variables["{FilePath}"],
            ["Size"] = variables["{FileSize}"],
            ["Retention"] = retention,
            ["Deleted"] = variables["{RetentionDeletedFiles}"],
            ["Freed"] = variables["{RetentionFreedSize}"],
            ["Duration"] = FormatDuration(result.EndTime - result.StartTime),
            ["Date"] = variables["{Date}"]
        };
        // The image kind follows Success, so the renderer receives either the success card kind or
        // the failure card kind together with the fields.
        return (result.Success ? ReportImageKind.BackupSuccess : ReportImageKind.BackupFailed, fields, !result.Success);
    });

    /// <summary>Same image card for an upload result.</summary>
    public static byte[]? UploadImage(BackupResult result, string centerCode = "", string centerName = "") => TryRenderImage(() =>
    {
        // Upload cards use the upload tokens, so the status follows UploadSuccess and the date is
        // the time of rendering.
        var variables = BuildUploadTokens(result, centerCode, centerName);
        // Destinations and Error are both filled from the same upload message, whichever outcome
        // the card reports.
        var fields = new Dictionary<string, string>
        {
            ["Status"] = variables["{StatusText}"],
            ["CenterCode"] = variables["{CenterCode}"],
            ["CenterName"] = variables["{CenterName}"],
            ["Database"] = variables["{DatabaseName}"],
            ["File"] = variables["{FilePath}"],
            ["Size"] = variables["{FileSize}"],
            ["Destinations"] = variables["{UploadMessage}"],
            ["Error"] = variables["{UploadMessage}"],
            ["RemoteRetention"] = variables["{RemoteRetentionMessage}"],
            ["Date"] = variables["{Date}"]
        };
        return (result.UploadSuccess ? ReportImageKind.UploadSuccess : ReportImageKind.UploadFailed, fields, !result.UploadSuccess);
    });

    /// <summary>
    /// Renders the card for the sample backup result. On non-Windows systems or after a rendering
    /// error it returns null, just like the real path.
    /// </summary>
    public static byte[]? PreviewBackupImage(bool success, string centerCode = "", string centerName = "")
        => BackupImage(SampleBackupResult(success), centerCode, centerName);

    public static byte[]? PreviewUploadImage(bool success, string centerCode = "", string centerName = "")
        => UploadImage(SampleUploadResult(success), centerCode, centerName);

    #endregion

    #region Shared implementation

    /// <summary>
    /// The platform check runs before build is called, so on non-Windows systems neither the tokens
    /// nor the fields are computed. Any exception from building the fields or from rendering is
    /// logged and turned into null, so a card failure never escapes to the sender.
    /// </summary>
    private static byte[]? TryRenderImage(Func<(ReportImageKind kind, Dictionary<string, string> fields, bool failure)> build)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var (kind, fields, failure) = build();
            return ReportImageRenderer.Render(kind, fields);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to render notification image", ex);
            return null;
        }
    }

    /// <summary>
    /// Hours come from TotalHours, so spans longer than a day keep counting: 26 h 5 min 3 s gives
    /// "26:05:03", and 90 minutes gives "01:30:00". A negative span, from an end time earlier than
    /// the start, is clamped to "00:00:00".
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        return $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
    }

    private static Dictionary<string, string> BuildBackupTokens(BackupResult result, string centerCode = "", string centerName = "")
    {
        // The error interpretation and the log excerpt are only computed for failures. On success
        // both stay null, so their plain tokens and their block tokens all become empty.
        var errorInterpretation = result.Success ? null : ErrorInterpreter.Interpret(result.Exception, result.Message);
        // The excerpt is read from AppLogger's recent error snapshot rather than from this result.
        var errorLogExcerpt = result.Success ? null : GetRecentErrorLogExcerpt();
        // Block tokens are empty when their source is blank, so a template line that holds only a
        // block leaves blank lines that Render collapses. Non-VM jobs show "—" as the hypervisor.
        // {Date} is the end time, not the current time. The closing brace stops one key from
        // matching inside another, so {FileSize} never matches inside {FileSizeBytes}.
        return new Dictionary<string, string>
        {
            ["{StatusIcon}"] = result.Success ? "✅" : "❌",
            ["{StatusText}"] = result.Success ? Loc.T("notif.status_succeeded") : Loc.T("notif.status_failed"),
            ["{JobTitle}"] = result.IsVmBackup ? Loc.T("notif.title_vm") : Loc.T("notif.title_backup"),
            ["{TargetLabel}"] = result.IsVmBackup ? Loc.T("notif.target_vm") : Loc.T("notif.target_db"),
            ["{Hypervisor}"] = result.IsVmBackup ? (result.Hypervisor ?? "") : "—",
            ["{StageTitle}"] = result.StageTitle ?? "",
            ["{CenterCode}"] = centerCode ?? "",
            ["{CenterName}"] = centerName ?? "",
            ["{DatabaseName}"] = result.DatabaseName,
            ["{FilePath}"] = result.FilePath,
            ["{FileName}"] = SafeFileName(result.FilePath),
            ["{FileSize}"] = FileSizeFormatter.Format(result.FileSize),
            ["{FileSizeBytes}"] = result.FileSize.ToString(),
            ["{StartTime}"] = result.StartTime.ToString("yyyy-MM-dd HH:mm"),
            ["{EndTime}"] = result.EndTime.ToString("yyyy-MM-dd HH:mm"),
            ["{Date}"] = result.EndTime.ToString("yyyy-MM-dd HH:mm"),
            ["{Duration}"] = FormatDuration(result.EndTime - result.StartTime),
            ["{ErrorStage}"] = GetErrorStage(result.ErrorStage),
            ["{ErrorMessage}"] = result.Message,
            ["{ErrorInterpretation}"] = errorInterpretation ?? "",
            ["{ErrorInterpretationBlock}"] = string.IsNullOrWhiteSpace(errorInterpretation) ? "" : Loc.F("notif.interpretation_block", errorInterpretation),
            ["{LogExcerpt}"] = errorLogExcerpt ?? "",
            ["{LogExcerptBlock}"] = string.IsNullOrWhiteSpace(errorLogExcerpt) ? "" : Loc.F("notif.log_block", errorLogExcerpt),
            ["{RetentionDeletedFiles}"] = (result.Retention?.DeletedFiles ?? 0).ToString(),
            ["{RetentionFreedSize}"] = FileSizeFormatter.Format(result.Retention?.FreedBytes ?? 0L),
            ["{RetentionFailedDeletes}"] = (result.Retention?.FailedDeletes ?? 0).ToString(),
            ["{RetentionTotalFiles}"] = (result.Retention?.TotalFiles ?? 0).ToString()
        };
    }

    private static Dictionary<string, string> BuildUploadTokens(BackupResult result, string centerCode = "", string centerName = "")
    {
        // Unlike the backup tokens, {Date} here is DateTime.Now at build time rather than a time
        // from the result. There are also no start, end, duration, error or local retention
        // tokens.
        return new Dictionary<string, string>
        {
            ["{StatusIcon}"] = result.UploadSuccess ? "✅" : "❌",
            ["{StatusText}"] = result.UploadSuccess ? Loc.T("notif.upload_succeeded") : Loc.T("notif.upload_failed"),
            ["{JobTitle}"] = result.IsVmBackup ? Loc.T("notif.title_vm") : Loc.T("notif.title_backup"),
            ["{TargetLabel}"] = result.IsVmBackup ? Loc.T("notif.target_vm") : Loc.T("notif.target_db"),
            ["{Hypervisor}"] = result.IsVmBackup ? (result.Hypervisor ?? "") : "—",
            ["{CenterCode}"] = centerCode ?? "",
            ["{CenterName}"] = centerName ?? "",
            ["{DatabaseName}"] = result.DatabaseName,
            ["{FilePath}"] = result.FilePath,
            ["{FileName}"] = SafeFileName(result.FilePath),
            ["{FileSize}"] = FileSizeFormatter.Format(result.FileSize),
            ["{FileSizeBytes}"] = result.FileSize.ToString(),
            ["{UploadMessage}"] = result.UploadMessage,
            ["{RemoteRetentionMessage}"] = result.RemoteRetentionMessage,
            ["{RemoteRetentionBlock}"] = string.IsNullOrWhiteSpace(result.RemoteRetentionMessage)
                ? ""
                : Loc.F("notif.remote_retention_block", result.RemoteRetentionMessage),
            ["{Date}"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        };
    }

    /// <summary>
    /// Whitespace counts as empty, so a template made only of spaces or newlines falls back to the
    /// default.
    /// </summary>
    private static string PickTemplate(string? custom, string fallback) => string.IsNullOrWhiteSpace(custom) ? fallback : custom;

    /// <summary>
    /// Each key is replaced across the whole text, one key after another. A token that is not in
    /// the dictionary stays literal. A value that itself contains a key handled in a later pass is
    /// substituted as well.
    /// </summary>
    private static string Render(string template, Dictionary<string, string> tokens)
    {
        var sb = new StringBuilder(template);
        foreach (var (key, value) in tokens)
            sb.Replace(key, value);

        // Empty tokens can leave stacks of blank lines, so runs of three or more \n become exactly
        // one blank line: "A\n\n\n\nB" becomes "A\n\nB". Only consecutive \n characters count, so
        // \r\n line breaks are not collapsed.
        var collapsed = Regex.Replace(sb.ToString(), "\n{3,}", "\n\n");
        // Trim removes whitespace left at the start or end by empty tokens there.
        return collapsed.Trim();
    }

    /// <summary>
    /// Path.GetFileName strips the directory part. If it throws, the original path is used as the
    /// name.
    /// </summary>
    private static string SafeFileName(string? path)
    {
        try { return Path.GetFileName(path); }
        catch { return path; }
    }

    private static BackupResult SampleBackupResult(bool success)
    {
        // The times are taken relative to now, so the sample shows a four-minute run that ends at
        // render time.
        var start = DateTime.Now.AddMinutes(-4);
        var end = DateTime.Now;
        if (success)
        {
            // The success sample includes retention data with 2 of 8 files deleted and 6
            // remaining, so the retention tokens and the image's retention line all have values.
            return new BackupResult
            {
                Success = true,
                DatabaseName = "SampleDb",
                FilePath = @"D:\Backups\SampleDb_2026-08-06_0300.zip",
                FileSize = 452_600_000L,
                StartTime = start,
                EndTime = end,
                Retention = new RetentionResult { DeletedFiles = 2, TotalFiles = 8, RemainingFiles = 6, TotalSizeBefore = 1_200_000_000L, TotalSizeAfter = 800_000_000L }
            };
        }
        // The failed sample has no file path or size. Its SQL_BACKUP stage code maps to the SQL
        // backup stage text, while its error interpretation and log excerpt are still computed
        // live.
        return new BackupResult
        {
            Success = false,
            DatabaseName = "SampleDb",
            StartTime = start,
            EndTime = end,
            ErrorStage = "SQL_BACKUP",
            Message = @"Cannot open backup device. Operating system error 5 (Access is denied.)"
        };
    }

    private static BackupResult SampleUploadResult(bool success)
    {
        // Upload samples set no start or end times, because the upload tokens never read them.
        if (success)
        {
            return new BackupResult
            {
                UploadSuccess = true,
                UploadAttempted = true,
                DatabaseName = "SampleDb",
                FilePath = @"D:\Backups\SampleDb_2026-08-06_0300.zip",
                FileSize = 452_600_000L,
                UploadMessage = Loc.T("notif.sample_upload_ok"),
                RemoteRetentionMessage = Loc.T("notif.sample_retention")
            };
        }
        // The failed upload sample omits RemoteRetentionMessage, so {RemoteRetentionBlock} renders
        // empty.
        return new BackupResult
        {
            UploadSuccess = false,
            UploadAttempted = true,
            DatabaseName = "SampleDb",
            FilePath = @"D:\Backups\SampleDb_2026-08-06_0300.zip",
            FileSize = 452_600_000L,
            UploadMessage = Loc.T("notif.sample_upload_fail")
        };
    }

    /// <summary>
    /// Last few error-level log lines for the notification's error block.
    /// </summary>
    private static string? GetRecentErrorLogExcerpt(int maxLines = 6)
    {
        try
        {
            var recentErrors = AppLogger.SnapshotRecentErrors();
            // Returns null rather than an empty string, so the IsNullOrWhiteSpace checks in
            // BuildBackupTokens blank out the log block.
            if (recentErrors.Count == 0) return null;

            // With 10 recorded errors, Skip(4) keeps the last 6. With 3 errors, Math.Max clamps
            // the skip to 0 and all 3 are kept. The kept lines are joined with \n.
            return string.Join("\n", recentErrors.Skip(Math.Max(0, recentErrors.Count - maxLines)));
        }
        catch
        {
            // Any failure while reading the log yields no excerpt instead of stopping the report.
            return null;
        }
    }

    /// <summary>
    /// Stage codes are matched exactly and case-sensitively. A null or unlisted code falls into the
    /// discard arm and shows the generic unknown text, as JOB_RUNNER and UNKNOWN do. Some codes
    /// share one text; VM_BACKUP and VM_EXPORT, for example, both map to the VM export stage.
    /// </summary>
    private static string GetErrorStage(string stage) => stage switch
    {
        "BEFORE_SCRIPT" => Loc.T("notif.stage_before_script"),
        "SQL_BACKUP" => Loc.T("notif.stage_sql_backup"),
        "COMPRESSION" => Loc.T("notif.stage_compression"),
        "FTP_UPLOAD" => Loc.T("notif.stage_ftp_upload"),
        "AFTER_SCRIPT" => Loc.T("notif.stage_after_script"),
        "VM_BACKUP" or "VM_EXPORT" => Loc.T("notif.stage_vm_export"),
        "VM_VERIFY" => Loc.T("notif.stage_vm_verify"),
        "FOLDER_BACKUP" => Loc.T("notif.stage_folder"),
        "ENCRYPT" => Loc.T("notif.stage_encrypt"),
        "LICENSE_LIMIT" or "LICENSE_INVALID" => Loc.T("notif.stage_license"),
        "ALREADY_RUNNING" => Loc.T("notif.stage_already_running"),
        "JOB_RUNNER" or "UNKNOWN" => Loc.T("common.unknown"),
        "CANCELLED" => Loc.T("engine.cancelled_by_user"),
        "REMOTE_COMMAND" => Loc.T("notif.stage_remote"),
        _ => Loc.T("common.unknown")
    };

    #endregion
}
