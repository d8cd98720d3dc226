/*
 * Maps dotted event codes to a category plus Persian and English message templates, and fills
 * those templates with arguments. A caller looks up a code with Find, picks the Fa or En template
 * from the returned Entry, and passes that template with its arguments to Format. Format never
 * throws on a bad template or a wrong argument count; it falls back to the raw template instead.
 * The table is built once in a static initializer and is only read after that, through
 * TryGetValue.
 */
using System.Globalization;

namespace BackupManager.Core.Logging;

public static class LogCatalog
{
    /// <summary>
    /// One catalog row. Category is a grouping label that does not always follow the code's own
    /// prefix: desktop.heartbeat.ok sits under desktop.api, and desktop.cloud.quota sits under
    /// desktop.destination. Fa and En are composite-format templates that use either the single
    /// placeholder {0} or none.
    /// </summary>
    public readonly record struct Entry(string Category, string Fa, string En);

    /// <summary>
    /// Keys compare ignoring case, so Desktop.Backup.Started finds the same row as
    /// desktop.backup.started. The initializer assigns through the indexer, so a repeated key would
    /// silently keep its last value rather than throw. The desktop.message and service.message rows
    /// are bare {0} templates, so the caller's argument becomes the whole message. Many codes
    /// differ only in their desktop or service prefix, which is the choice LogEvents makes from the
    /// current source.
    /// </summary>
    private static readonly Dictionary<string, Entry> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["desktop.message"] = new("desktop", "{0}", "{0}"),
        ["service.message"] = new("service", "{0}", "{0}"),
        ["desktop.app.start"] = new("desktop.app", "برنامه‌ی دسکتاپ اجرا شد (نسخه {0})", "Desktop app started (version {0})"),
        ["desktop.app.exit"] = new("desktop.app", "برنامه‌ی دسکتاپ بسته شد", "Desktop app exited"),
        ["desktop.app.crash"] = new("desktop.app", "خطای کنترل‌نشده در برنامه: {0}", "Unhandled application error: {0}"),
        ["desktop.ui.action"] = new("desktop.ui", "عملیات کاربر در رابط: {0}", "User action in UI: {0}"),

        ["desktop.login.success"] = new("desktop.auth", "ورود به برنامه موفق بود", "App login succeeded"),
        ["desktop.login.failed"] = new("desktop.auth", "ورود به برنامه ناموفق بود", "App login failed"),

        ["desktop.license.activated"] = new("desktop.license", "لایسنس فعال شد", "License activated"),
        ["desktop.license.invalid"] = new("desktop.license", "لایسنس نامعتبر است: {0}", "License is invalid: {0}"),
        ["desktop.license.expired"] = new("desktop.license", "لایسنس منقضی شده است", "License has expired"),
        ["desktop.license.sync"] = new("desktop.license", "همگام‌سازی لایسنس با سرور: {0}", "License sync with server: {0}"),

        ["desktop.heartbeat.ok"] = new("desktop.api", "ارتباط با سرور برقرار است", "Server heartbeat OK"),
        ["desktop.heartbeat.failed"] = new("desktop.api", "ارتباط با سرور ناموفق بود: {0}", "Server heartbeat failed: {0}"),
        ["desktop.http.request"] = new("desktop.api", "درخواست از دسکتاپ به سرور: {0}", "Desktop request to server: {0}"),

        ["desktop.backup.shrink_log"] = new("desktop.backup", "لاگ دیتابیس Shrink شد: {0}", "Database log shrunk: {0}"),
        ["desktop.backup.shrink_log_failed"] = new("desktop.backup", "Shrink لاگ ناموفق بود (بکاپ ادامه یافت): {0}", "Log shrink failed (backup continued): {0}"),
        ["service.backup.shrink_log"] = new("service.backup", "سرویس: لاگ دیتابیس Shrink شد: {0}", "Service: database log shrunk: {0}"),
        ["service.backup.shrink_log_failed"] = new("service.backup", "سرویس: Shrink لاگ ناموفق بود (بکاپ ادامه یافت): {0}", "Service: log shrink failed (backup continued): {0}"),
        ["desktop.feedback.sent"] = new("desktop.feedback", "مشکل/نظر برای پشتیبانی ارسال شد ({0})", "Feedback sent to support ({0})"),
        ["desktop.feedback.failed"] = new("desktop.feedback", "ارسال مشکل/نظر ناموفق بود: {0}", "Feedback submit failed: {0}"),

        ["desktop.backup.started"] = new("desktop.backup", "بکاپ شروع شد: {0}", "Backup started: {0}"),
        ["desktop.backup.completed"] = new("desktop.backup", "بکاپ با موفقیت پایان یافت: {0}", "Backup completed: {0}"),
        ["desktop.backup.failed"] = new("desktop.backup", "بکاپ ناموفق بود: {0}", "Backup failed: {0}"),

        ["desktop.restore.started"] = new("desktop.restore", "بازیابی شروع شد: {0}", "Restore started: {0}"),
        ["desktop.restore.completed"] = new("desktop.restore", "بازیابی با موفقیت پایان یافت: {0}", "Restore completed: {0}"),
        ["desktop.restore.failed"] = new("desktop.restore", "بازیابی ناموفق بود: {0}", "Restore failed: {0}"),
        ["desktop.logrestore.completed"] = new("desktop.restore", "بازیابی لاگ تراکنش (Point-in-time) انجام شد: {0}", "Point-in-time log restore completed: {0}"),
        ["desktop.logrestore.failed"] = new("desktop.restore", "بازیابی لاگ تراکنش ناموفق بود: {0}", "Point-in-time log restore failed: {0}"),

        ["desktop.job.created"] = new("desktop.job", "کار جدید ساخته شد: {0}", "Job created: {0}"),
        ["desktop.job.updated"] = new("desktop.job", "کار ویرایش شد: {0}", "Job updated: {0}"),
        ["desktop.job.deleted"] = new("desktop.job", "کار حذف شد: {0}", "Job deleted: {0}"),

        ["desktop.sql.connect"] = new("desktop.sql", "اتصال به SQL Server: {0}", "SQL Server connection: {0}"),
        ["desktop.sql.error"] = new("desktop.sql", "خطای SQL Server: {0}", "SQL Server error: {0}"),

        ["desktop.destination.upload"] = new("desktop.destination", "ارسال بکاپ به مقصد: {0}", "Backup upload to destination: {0}"),
        ["desktop.destination.failed"] = new("desktop.destination", "ارسال به مقصد ناموفق بود: {0}", "Destination upload failed: {0}"),
        ["desktop.cloud.quota"] = new("desktop.destination", "وضعیت سهمیه‌ی فضای ابری: {0}", "Cloud quota status: {0}"),

        ["desktop.settings.changed"] = new("desktop.settings", "تنظیمات تغییر کرد: {0}", "Settings changed: {0}"),
        ["desktop.update.check"] = new("desktop.update", "بررسی نسخه‌ی جدید: {0}", "Update check: {0}"),
        ["desktop.update.mandatory"] = new("desktop.update", "بروزرسانی اجباری لازم است ({0})", "Mandatory update required ({0})"),

        ["service.start"] = new("service", "سرویس دسکتاپ شروع به کار کرد (نسخه {0})", "Desktop service started (version {0})"),
        ["service.stop"] = new("service", "سرویس دسکتاپ متوقف شد", "Desktop service stopped"),
        ["service.crash"] = new("service", "خطای کنترل‌نشده در سرویس: {0}", "Unhandled service error: {0}"),
        ["service.scheduler.tick"] = new("service.scheduler", "چرخه‌ی زمان‌بند اجرا شد: {0}", "Scheduler tick: {0}"),
        ["service.scheduler.job_due"] = new("service.scheduler", "زمان اجرای کار رسید: {0}", "Job is due: {0}"),
        ["service.backup.started"] = new("service.backup", "سرویس: بکاپ شروع شد ({0})", "Service: backup started ({0})"),
        ["service.backup.completed"] = new("service.backup", "سرویس: بکاپ پایان یافت ({0})", "Service: backup completed ({0})"),
        ["service.backup.failed"] = new("service.backup", "سرویس: بکاپ ناموفق ({0})", "Service: backup failed ({0})"),
        ["service.logbackup.completed"] = new("service.backup", "سرویس: بکاپ لاگ تراکنش انجام شد ({0})", "Service: transaction log backup completed ({0})"),
        ["service.logbackup.failed"] = new("service.backup", "سرویس: بکاپ لاگ تراکنش ناموفق ({0})", "Service: transaction log backup failed ({0})"),
        ["service.retention.cleanup"] = new("service.retention", "پاک‌سازی نسخه‌های قدیمی بکاپ: {0}", "Old backup cleanup: {0}"),
        ["service.license.check"] = new("service.license", "بررسی لایسنس در سرویس: {0}", "Service license check: {0}"),
        ["service.ipc"] = new("service", "ارتباط برنامه با سرویس: {0}", "App-to-service IPC: {0}")
    };

    /// <summary>
    /// Returns a copy of the row, or null when the code is absent, so callers must check for null
    /// before reading a template. A null code throws ArgumentNullException from the dictionary
    /// rather than returning null.
    /// </summary>
    public static Entry? Find(string code) => Map.TryGetValue(code, out var entry) ? entry : null;

    /// <summary>
    /// Formats with the invariant culture, so numbers render the same in every locale. For example,
    /// Format("Backup started: {0}", ["db1"]) gives "Backup started: db1", and a template without
    /// placeholders ignores any arguments.
    /// </summary>
    public static string Format(string template, object?[] args)
    {
        // With no arguments, the template comes back untouched, placeholders included: Format("Job
        // is due: {0}", []) returns the literal "Job is due: {0}".
        if (args is null || args.Length == 0) return template;
        try
        {
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            // A template that references a higher index than the arguments supply, such as {1}
            // with one argument, or that contains a stray brace, raises FormatException. The raw
            // template is returned instead of the exception.
            return template;
        }
    }
}
