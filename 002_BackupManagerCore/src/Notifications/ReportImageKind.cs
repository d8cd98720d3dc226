/*
 * The members take the implicit values 0 to 3 in declared order, starting with BackupFailed.
 */
namespace BackupManager.Core.Notifications;

// Kinds of image that can be attached to a report.
public enum ReportImageKind
{
    BackupFailed,
    BackupSuccess,
    Upload,
    UploadFailed,
}
