/*
 * Supplies two fixed lists of placeholder descriptors, one for backup templates and one for upload
 * templates. Each entry pairs a literal token with a localized description and a localized
 * category. The tokens mirror the keys that ReportBuilder fills in its backup and upload token
 * dictionaries, so any token listed here is replaced when a report is rendered. Because the lists
 * are static readonly fields, every Loc.T call runs once during type initialization. The strings
 * then stay in whatever language was active at that moment.
 */
using BackupManager.Core.Localization;

namespace BackupManager.Core.Notifications;

/// <summary>
/// Data backing the placeholder chips + live preview shown on the notifications
/// settings tab. Each entry's <c>Description</c> resolves in the UI's current
/// language when the list is first read.
/// </summary>
public static class NotificationPlaceholders
{
    /// <summary>
    /// Twenty-seven backup tokens, grouped into status, center, file, time, error and retention
    /// categories. Each token string must stay identical to a key in ReportBuilder's backup
    /// dictionary, because rendering is a plain text replacement and a mismatched token is left as
    /// it is in the output.
    /// </summary>
    public static readonly IReadOnlyList<PlaceholderInfo> Backup = new List<PlaceholderInfo>
    {
        new("{StatusIcon}", Loc.T("ph.backup_status_icon"), Loc.T("ph.cat_status")),
        new("{StatusText}", Loc.T("ph.backup_status_text"), Loc.T("ph.cat_status")),
        new("{JobTitle}", Loc.T("ph.job_title"), Loc.T("ph.cat_status")),
        new("{TargetLabel}", Loc.T("ph.target_label"), Loc.T("ph.cat_status")),
        new("{Hypervisor}", Loc.T("ph.hypervisor"), Loc.T("ph.cat_status")),
        new("{StageTitle}", Loc.T("ph.stage_title"), Loc.T("ph.cat_status")),
        new("{CenterCode}", Loc.T("ph.center_code"), Loc.T("ph.cat_center")),
        new("{CenterName}", Loc.T("ph.center_name"), Loc.T("ph.cat_center")),
        new("{DatabaseName}", Loc.T("ph.database_name"), Loc.T("ph.cat_file")),
        new("{FilePath}", Loc.T("ph.backup_file_path"), Loc.T("ph.cat_file")),
        new("{FileName}", Loc.T("ph.backup_file_name"), Loc.T("ph.cat_file")),
        new("{FileSize}", Loc.T("ph.backup_file_size"), Loc.T("ph.cat_file")),
        new("{FileSizeBytes}", Loc.T("ph.file_size_bytes"), Loc.T("ph.cat_file")),
        new("{StartTime}", Loc.T("ph.start_time"), Loc.T("ph.cat_time")),
        new("{EndTime}", Loc.T("ph.end_time"), Loc.T("ph.cat_time")),
        new("{Date}", Loc.T("ph.backup_date"), Loc.T("ph.cat_time")),
        new("{Duration}", Loc.T("ph.duration"), Loc.T("ph.cat_time")),
        new("{ErrorStage}", Loc.T("ph.error_stage"), Loc.T("ph.cat_error")),
        new("{ErrorMessage}", Loc.T("ph.error_message"), Loc.T("ph.cat_error")),
        new("{ErrorInterpretation}", Loc.T("ph.error_interpretation"), Loc.T("ph.cat_error")),
        new("{ErrorInterpretationBlock}", Loc.T("ph.error_interpretation_block"), Loc.T("ph.cat_error")),
        new("{LogExcerpt}", Loc.T("ph.log_excerpt"), Loc.T("ph.cat_error")),
        new("{LogExcerptBlock}", Loc.T("ph.log_excerpt_block"), Loc.T("ph.cat_error")),
        new("{RetentionDeletedFiles}", Loc.T("ph.retention_deleted"), Loc.T("ph.cat_retention")),
        new("{RetentionFreedSize}", Loc.T("ph.retention_freed"), Loc.T("ph.cat_retention")),
        new("{RetentionFailedDeletes}", Loc.T("ph.retention_failed"), Loc.T("ph.cat_retention")),
        new("{RetentionTotalFiles}", Loc.T("ph.retention_total"), Loc.T("ph.cat_retention"))
    };

    /// <summary>
    /// Upload templates get a smaller set: no stage, start, end, duration, error or local retention
    /// tokens, but upload message and remote retention tokens instead. {StatusIcon}, {StatusText},
    /// {FilePath}, {FileName}, {FileSize} and {Date} reuse the backup token names but have
    /// upload-specific descriptions.
    /// </summary>
    public static readonly IReadOnlyList<PlaceholderInfo> Upload = new List<PlaceholderInfo>
    {
        new("{StatusIcon}", Loc.T("ph.upload_status_icon"), Loc.T("ph.cat_status")),
        new("{StatusText}", Loc.T("ph.upload_status_text"), Loc.T("ph.cat_status")),
        new("{JobTitle}", Loc.T("ph.job_title"), Loc.T("ph.cat_status")),
        new("{TargetLabel}", Loc.T("ph.target_label"), Loc.T("ph.cat_status")),
        new("{Hypervisor}", Loc.T("ph.hypervisor"), Loc.T("ph.cat_status")),
        new("{CenterCode}", Loc.T("ph.center_code"), Loc.T("ph.cat_center")),
        new("{CenterName}", Loc.T("ph.center_name"), Loc.T("ph.cat_center")),
        new("{DatabaseName}", Loc.T("ph.database_name"), Loc.T("ph.cat_file")),
        new("{FilePath}", Loc.T("ph.upload_file_path"), Loc.T("ph.cat_file")),
        new("{FileName}", Loc.T("ph.upload_file_name"), Loc.T("ph.cat_file")),
        new("{FileSize}", Loc.T("ph.upload_file_size"), Loc.T("ph.cat_file")),
        new("{FileSizeBytes}", Loc.T("ph.file_size_bytes"), Loc.T("ph.cat_file")),
        new("{UploadMessage}", Loc.T("ph.upload_message"), Loc.T("ph.cat_upload")),
        new("{RemoteRetentionMessage}", Loc.T("ph.remote_retention_message"), Loc.T("ph.cat_upload")),
        new("{RemoteRetentionBlock}", Loc.T("ph.remote_retention_block"), Loc.T("ph.cat_upload")),
        new("{Date}", Loc.T("ph.upload_date"), Loc.T("ph.cat_time"))
    };
}
