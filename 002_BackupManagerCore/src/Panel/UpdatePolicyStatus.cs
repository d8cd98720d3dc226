/*
 * Outcome of an update policy check, and the reasons an update download can fail.
 */
namespace BackupManager.Core.Panel;

public enum UpdatePolicyStatus
{
    Failed,
    NoRelease,
    Ok
}

public enum UpdateDownloadError
{
    InvalidUrl,
    NotInstaller,
    Network,
    HashMismatch
}
