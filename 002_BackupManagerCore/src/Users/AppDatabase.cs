/*
 * Creates and opens the local SQLite database file app.db that the rest of the program shares. The
 * constructor picks a root folder, makes sure it exists, builds a shared-cache connection string
 * and then runs Initialize. Initialize creates every table and index in one script unless the
 * NotificationLog table is already there. OpenConnection is the only way connections are made:
 * each one is opened, switched to WAL journaling with foreign-key enforcement on, and then handed
 * back. The class keeps only the connection string, so one instance can serve many callers, and
 * each caller must dispose its own connection.
 */
using BackupManager.Core.Utils;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Users;

/// <summary>
/// Constructing an instance creates the folder and, when needed, the whole schema, so a bad path or
/// a locked file fails in the constructor rather than on the first query.
/// </summary>
public sealed class AppDatabase
{
    /// <summary>
    /// Set once in the constructor and never changed; every connection from OpenConnection uses it.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Chains to the other constructor with null, which falls back to AppPaths.Root.
    /// </summary>
    public AppDatabase()
        : this(null)
    {
    }

    public AppDatabase(string? rootDirectory)
    {
        // Null, empty and whitespace-only values such as "   " all fall back to AppPaths.Root; any
        // other value is used exactly as given, without trimming.
        var root = string.IsNullOrWhiteSpace(rootDirectory) ? AppPaths.Root : rootDirectory;

        // CreateDirectory does nothing when the folder already exists, and SQLite needs the folder
        // to exist before it can create app.db inside it.
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "app.db");
        // Shared cache lets connections that this process opens on the same file share one page
        // cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Runs last so that _connectionString is already set when Initialize calls OpenConnection.
        Initialize();
    }

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite turns foreign_keys off by default and sets it per connection, so every new
        // connection has to issue it; without it, the ON DELETE CASCADE on UserPermissions would
        // not remove a deleted user's permission rows. WAL mode is stored in the database file and
        // lets readers keep reading while another connection writes.
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;";
            pragma.ExecuteNonQuery();
        }

        // The caller owns this open connection and must dispose it.
        return connection;
    }

    /// <summary>
    /// Opens one connection, checks for NotificationLog and runs the full CREATE script only when
    /// that table is missing.
    /// </summary>
    private void Initialize()
    {
        using (var connection = OpenConnection())
        {
            using (var check = connection.CreateCommand())
            {
                // NotificationLog is taken as the marker that the script has already run. When it
                // exists, the method returns before any CREATE statement, so anything in the
                // script is created only on databases that lack this table.
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='NotificationLog';";
                // ExecuteScalar returns the count as a boxed 64-bit integer, and Convert.ToInt64
                // with the null fallback turns it into a number: a count of 1 returns early, and 0
                // carries on to the script.
                if (Convert.ToInt64(check.ExecuteScalar() ?? 0L) > 0L)
                {
                    return;
                }
            }

            using var command = connection.CreateCommand();
            // Every statement uses IF NOT EXISTS, so running the script on a partly created
            // database adds only what is missing. Single-row tables enforce Id = 1 with a CHECK
            // constraint, so an insert with Id 2 fails. COLLATE NOCASE makes usernames unique
            // regardless of letter case. Timestamps, including the indexed StartTime columns, are
            // stored as TEXT, so they sort as text.
            command.CommandText = @"CREATE TABLE IF NOT EXISTS Users (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    Username            TEXT NOT NULL UNIQUE COLLATE NOCASE,
    DisplayName         TEXT NOT NULL DEFAULT '',
    PasswordHash        TEXT NOT NULL,
    PasswordSalt        TEXT NOT NULL,
    Role                TEXT NOT NULL,
    IsActive            INTEGER NOT NULL DEFAULT 1,
    MustChangePassword  INTEGER NOT NULL DEFAULT 0,
    CreatedUtc          TEXT NOT NULL,
    LastLoginUtc        TEXT NULL
);

CREATE TABLE IF NOT EXISTS UserPermissions (
    UserId          INTEGER NOT NULL,
    PermissionKey   TEXT NOT NULL,
    PRIMARY KEY (UserId, PermissionKey),
    FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ActivityLogs (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    UserId        INTEGER NULL,
    Username      TEXT NOT NULL,
    Action        TEXT NOT NULL,
    Details       TEXT NOT NULL DEFAULT '',
    Success       INTEGER NOT NULL DEFAULT 1,
    TimestampUtc  TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_ActivityLogs_TimestampUtc
    ON ActivityLogs (TimestampUtc);

CREATE INDEX IF NOT EXISTS IX_ActivityLogs_UserId
    ON ActivityLogs (UserId);

-- از این‌جا به بعد: جدول‌هایی که قبلا هرکدام یک فایل جدا در
-- ProgramData بودند (settings.json / jobs.json / history.json /
-- appstate.json). به‌جای طراحی رابطه‌ای کامل برای هرکدام (که
-- ریسک ناسازگاری با منطق رمزنگاری/سریالایز موجود را بالا
-- می‌برد)، همان شیء را به‌صورت JSON در یک ستون ذخیره می‌کنیم؛
-- فقط لایه‌ی ذخیره‌سازی (فایل -> ردیف SQLite) عوض شده، نه
-- ساختار داده یا منطق رمزنگاری پسوردها.

-- تنظیمات برنامه: همیشه دقیقا یک ردیف (Id = 1).
CREATE TABLE IF NOT EXISTS AppSettings (
    Id           INTEGER PRIMARY KEY CHECK (Id = 1),
    JsonPayload  TEXT NOT NULL
);

-- وضعیت اجرای برنامه (آخرین بک‌آپ، تعداد اجرای موفق/ناموفق و...):
-- همیشه دقیقا یک ردیف (Id = 1).
CREATE TABLE IF NOT EXISTS AppState (
    Id           INTEGER PRIMARY KEY CHECK (Id = 1),
    JsonPayload  TEXT NOT NULL
);

-- یک ردیف به ازای هر Job؛ به همین دلیل Add/Update/Delete
-- دیگر نیازی به خواندن/بازنویسیِ کل مجموعه ندارند (برخلاف حالت
-- قبلی JSON که در آن هر عملیات کل jobs.json را می‌خواند و
-- دوباره می‌نوشت).
CREATE TABLE IF NOT EXISTS Jobs (
    Id           TEXT PRIMARY KEY,
    JsonPayload  TEXT NOT NULL
);

-- StartTime جدا از JSON نگه داشته می‌شود تا مرتب‌سازی/حذف
-- قدیمی‌ترین‌ها (Trim) با یک کوئری ساده انجام شود، نه بارگذاری
-- کل جدول در حافظه.
CREATE TABLE IF NOT EXISTS BackupHistory (
    Id            TEXT PRIMARY KEY,
    StartTime     TEXT NOT NULL,
    JsonPayload   TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_BackupHistory_StartTime
    ON BackupHistory (StartTime);

-- آخرین نسخه‌ای که سرویس پس‌زمینه از پنل وب دریافت کرده
-- (WarnIfUpdateAvailableAsync در Scheduler). چون check-in و
-- بررسی نسخه داخل BackupManager.Service اجرا می‌شود، نه در
-- رابط کاربری WPF، همین یک ردیفِ مشترک (Id = 1) در همین
-- پایگاه‌داده‌ی مشترک، ساده‌ترین راه رساندن «نسخه‌ی جدید +
-- تغییرات آن» به WPF است. AcknowledgedVersion را خودِ WPF
-- بعد از نمایش دیالوگ به کاربر پر می‌کند تا همان نسخه دوباره
-- popup نشود.
CREATE TABLE IF NOT EXISTS UpdateNotice (
    Id                   INTEGER PRIMARY KEY CHECK (Id = 1),
    Version              TEXT NOT NULL,
    DownloadUrl          TEXT NULL,
    ReleaseNotes         TEXT NULL,
    Mandatory            INTEGER NOT NULL DEFAULT 0,
    NoticedUtc           TEXT NOT NULL,
    AcknowledgedVersion  TEXT NULL
);

-- حداقل نسخه‌ی مجاز (بروزرسانی اجباری). یک ردیف (Id = 1) فقط وقتی
-- وجود دارد که سرور یک نسخه‌ی «اجباری» اعلام کرده باشد؛ UpdateGate
-- با هر بررسی موفق آن را می‌نویسد/پاک می‌کند و Service و WPF (دو
-- پردازش جدا) از همین ردیف می‌خوانند. چون روی دیسک ماندگار است،
-- قفل بعد از ری‌استارت و حتی بدون اینترنت تا نصب نسخه‌ی جدید باقی
-- می‌ماند (مقایسه با نسخه‌ی برنامه‌ی در حال اجرا انجام می‌شود).
CREATE TABLE IF NOT EXISTS UpdateRequirement (
    Id               INTEGER PRIMARY KEY CHECK (Id = 1),
    RequiredVersion  TEXT NOT NULL,
    LatestVersion    TEXT NULL,
    DownloadUrl      TEXT NULL,
    ReleaseNotes     TEXT NULL,
    CheckedUtc       TEXT NOT NULL
);

-- پیکربندی ربات اعلان بله که از سایت (وب) گرفته می‌شود: توکن ربات (رمزنگاری‌شده با DPAPI)،
-- Chat Id ادمین‌ها و نام/کد مرکز (بر اساس خریدار). یک ردیف (Id = 1)؛ سرویس ویندوز و WPF هر دو
-- از همین ردیف می‌خوانند و هر کدام که زودتر از سایت بگیرد، برای دیگری هم در دسترس است.
CREATE TABLE IF NOT EXISTS NotificationBotConfig (
    Id           INTEGER PRIMARY KEY CHECK (Id = 1),
    JsonPayload  TEXT NOT NULL,
    FetchedUtc   TEXT NOT NULL
);

-- وضعیت زنده‌ی اجرای Jobها (بک‌آپ/فشرده‌سازی/آپلود). پردازش اجراکننده
-- (سرویس ویندوز یا WPF) هر ثانیه ردیف خودش را به‌روز می‌کند و WPF
-- می‌خواند؛ RunCommands هم برعکس: WPF دستور توقف/ادامه/لغو را اینجا
-- می‌نویسد و پردازش اجراکننده آن را برمی‌دارد. چون دو پردازش جدا هستند،
-- همین پایگاه‌داده‌ی مشترک ساده‌ترین راه ارتباط بین آن‌هاست.
CREATE TABLE IF NOT EXISTS RunStatus (
    RunId        TEXT PRIMARY KEY,
    IsActive     INTEGER NOT NULL,
    UpdatedUtc   TEXT NOT NULL,
    JsonPayload  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS RunCommands (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    RunId       TEXT NOT NULL,
    Command     TEXT NOT NULL,
    CreatedUtc  TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_RunCommands_RunId
    ON RunCommands (RunId);

-- ===================== VM Backup (ماژول مستقل) =====================
CREATE TABLE IF NOT EXISTS VmHosts (
    Id          TEXT PRIMARY KEY,
    JsonPayload TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VmBackupJobs (
    Id          TEXT PRIMARY KEY,
    JsonPayload TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VmOperations (
    Id          TEXT PRIMARY KEY,
    StartTime   TEXT NOT NULL,
    JsonPayload TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_VmOperations_StartTime
    ON VmOperations (StartTime);

-- کش ماشین‌های شناسایی‌شده تا بعد از بستن برنامه هم لیست خالی نشود.
CREATE TABLE IF NOT EXISTS VmInventory (
    HostId      TEXT NOT NULL,
    VmId        TEXT NOT NULL,
    UpdatedUtc  TEXT NOT NULL,
    JsonPayload TEXT NOT NULL,
    PRIMARY KEY (HostId, VmId)
);

-- سیگنال بین WPF و سرویس: «الان شناسایی کن» و آخرین زمان شناسایی.
CREATE TABLE IF NOT EXISTS VmSignals (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

-- ایدمپوتنسی دستورهای ریموت (بله/پنل): سرور در حالت ACK دستور را تا
-- CompletedUtc null برمی‌گرداند؛ بدون این جدول، یک دستور بعد از ری‌استارت
-- یا heartbeat موازی دوباره اجرا می‌شد. Processing که بیش از StaleAfter
-- قدیمی باشد (کرش پردازش) قابل تصاحب است.
CREATE TABLE IF NOT EXISTS RemoteCommandLogs (
    CommandId   TEXT PRIMARY KEY,
    Status      TEXT NOT NULL,
    Error       TEXT NULL,
    UpdatedUtc  TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_RemoteCommandLogs_UpdatedUtc
    ON RemoteCommandLogs (UpdatedUtc);

-- تاریخچه‌ی اعلان/ایمیل ارسالی (گزارش محلی؛ منبع اصلی گزارش سایت همان /api/client/notify است).
CREATE TABLE IF NOT EXISTS NotificationLog (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedUtc  TEXT NOT NULL,
    Category    TEXT NOT NULL,
    Channel     TEXT NOT NULL,
    Success     INTEGER NOT NULL,
    Attempted   INTEGER NOT NULL DEFAULT 1,
    Target      TEXT NOT NULL DEFAULT '',
    Detail      TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS IX_NotificationLog_CreatedUtc
    ON NotificationLog (CreatedUtc);";
            // All statements in the command text run in order; a failing statement throws, the
            // rest are not run, and the exception leaves the constructor.
            command.ExecuteNonQuery();
        }
    }
}
