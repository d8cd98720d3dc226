namespace BackupManager.Core.Updates;

public enum UpdatePhase
{
    Idle,
    Available,
    Downloading,
    WaitingForBackups,
    Installing,
    Failed
}
