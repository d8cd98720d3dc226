/*
 * Four editable report templates, each starting as the built-in default; ReportBuilder falls back
 * to the default when one is blank.
 */
namespace BackupManager.Core.Notifications;

public class NotificationTemplates
{
    public string BackupSuccess { get; set; } = DefaultTemplates.BackupSuccess;
    public string BackupFailed { get; set; } = DefaultTemplates.BackupFailed;
    public string UploadSuccess { get; set; } = DefaultTemplates.UploadSuccess;
    public string UploadFailed { get; set; } = DefaultTemplates.UploadFailed;
}
