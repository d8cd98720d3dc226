/*
 * Holds the default message templates for backup, VM-stage and upload notifications. Each is a
 * fixed string with {Name} placeholders that are filled in elsewhere. The success and failure
 * variants share a header line and a target block and differ in their detail sections.
 */
namespace BackupManager.Core.Notifications
{
    public static class DefaultTemplates
    {
        public static readonly string BackupSuccess = "{StatusIcon} {JobTitle} {StatusText}\n\n" +
            "🖥 {TargetLabel}:\n{DatabaseName}\n\n" +
            "🧩 Type: {Hypervisor}\n\n" +
            "📁 File:\n{FilePath}\n\n" +
            "📦 Size:\n{FileSize}\n\n" +
            "♻️ Retention:\n\nDeleted:\n{RetentionDeletedFiles}\n\nFreed:\n{RetentionFreedSize}\n\n" +
            "⏱ Duration:\n{Duration}\n\n" +
            "📅 Date:\n{Date}";

        /// <summary>
        /// {ErrorInterpretationBlock} and {LogExcerptBlock} each sit on their own line, followed by
        /// a single newline instead of a blank line.
        /// </summary>
        public static readonly string BackupFailed = "{StatusIcon} {JobTitle} {StatusText}\n\n" +
            "🖥 {TargetLabel}:\n{DatabaseName}\n\n" +
            "🧩 Type: {Hypervisor}\n\n" +
            "📍 Stage:\n{ErrorStage}\n\n" +
            "⚠️ Error:\n\n{ErrorMessage}\n" +
            "{ErrorInterpretationBlock}\n" +
            "{LogExcerptBlock}\n" +
            "⏱ Duration:\n{Duration}\n\n" +
            "📅 Date:\n{Date}";

        /// <summary>
        /// Uses {StageTitle} with a dash separator instead of {JobTitle}, and a fixed target label
        /// instead of {TargetLabel}.
        /// </summary>
        public static readonly string VmStageSuccess = "{StatusIcon} {StageTitle} — {StatusText}\n\n" +
            "🖥 ماشین مجازی:\n{DatabaseName}\n\n" +
            "🧩 Type: {Hypervisor}\n\n" +
            "📁 Path:\n{FilePath}\n\n" +
            "📦 Size:\n{FileSize}\n\n" +
            "📅 Date:\n{Date}";

        public static readonly string VmStageFailed = "{StatusIcon} {StageTitle} — {StatusText}\n\n" +
            "🖥 ماشین مجازی:\n{DatabaseName}\n\n" +
            "🧩 Type: {Hypervisor}\n\n" +
            "📍 Stage:\n{ErrorStage}\n\n" +
            "⚠️ Error:\n\n{ErrorMessage}\n\n" +
            "📅 Date:\n{Date}";

        public static readonly string UploadSuccess = "{StatusIcon} آپلود {JobTitle} {StatusText}\n\n" +
            "🖥 {TargetLabel}:\n{DatabaseName}\n\n" +
            "📁 File:\n{FilePath}\n\n" +
            "📦 Size:\n{FileSize}\n\n" +
            "📤 وضعیت مقصدها:\n{UploadMessage}\n" +
            "{RemoteRetentionBlock}\n" +
            "📅 Date:\n{Date}";

        /// <summary>
        /// Failure variant of the upload message. It uses {UploadMessage} as the error text and
        /// drops the file, size and retention sections.
        /// </summary>
        public static readonly string UploadFailed = "{StatusIcon} آپلود {JobTitle} {StatusText}\n\n" +
            "🖥 {TargetLabel}:\n{DatabaseName}\n\n" +
            "⚠️ Error:\n{UploadMessage}\n\n" +
            "📅 Date:\n{Date}";
    }
}
