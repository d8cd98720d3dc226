/*
 * Enums for live run monitoring: a run's state, the commands a panel can send to an active run,
 * and the phase shown.
 */
namespace BackupManager.Core.Monitoring;

/// <summary>
/// وضعیت اجرای یک کار، برای پایش زنده در پنل فقط-خواندنی وب.
/// </summary>
public enum RunState
{
    Running,
    Paused,
    Cancelling,
    Succeeded,
    Failed,
    Cancelled
}

/// <summary>
/// فرمان قابل ارسال به یک کار فعال (از پنل).
/// </summary>
public enum RunCommand
{
    Pause,
    Resume,
    Cancel
}

/// <summary>
/// مرحله‌ای که کار در آن است (فقط برای نمایش در پنل).
/// </summary>
public enum RunPhase
{
    Starting,
    BeforeScript,
    SqlBackup,
    Scanning,
    Compressing,
    Uploading,
    AfterScript,
    Retention,
    /// <summary>
    /// Finished has the value 8, and the VM phases declared after it take 9 and 10.
    /// </summary>
    Finished,
    /// <summary>صدور VM (ساخت checkpoint + صدور دیسک).</summary>
    VmExport,
    /// <summary>بررسی اعتبار خروجی VM.</summary>
    VmVerify
}
