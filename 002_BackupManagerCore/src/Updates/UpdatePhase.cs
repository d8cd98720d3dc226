/*
 * Lists the phases of an update; Idle is zero, the default, and Failed is last.
 */
namespace BackupManager.Core.Updates;

public enum UpdatePhase
{
    Idle,
    Checking,
    DownloadingManifest,
    Available,
    Downloading,
    DownloadingInstaller,
    Verifying,
    WaitingForBackups,
    Installing,
    Failed
}
