namespace BackupManager.Core.Model;

/// <summary>Which kind of event produced a notification report.</summary>
public enum ReportKind
{
    /// <summary>A backup or retention run finished (success / warning / failed shape).</summary>
    BackupRun = 0,
    /// <summary>A restore run finished (success / warning / failed shape).</summary>
    RestoreRun = 1,
    /// <summary>A scheduled run fired before its predecessor finished and was dropped.</summary>
    MissedRun = 2,
    /// <summary>The scheduler hit an unexpected error (DB failure, schema init, etc.).</summary>
    ServiceError = 3
}

/// <summary>
/// Where a notification report is stored once it is generated, subject to
/// the kind's storage policy (always-store / store-on-failure / never).
/// </summary>
public enum ReportDestination
{
    /// <summary>Server job storage (default).</summary>
    JobStorage = 0,
    /// <summary>Dedicated report-only storage (FTP/FTPS/SFTP/S3/WebDAV).</summary>
    DedicatedStorage = 1,
    /// <summary>The hub, over the agent's direct channel.</summary>
    Hub = 2
}

/// <summary>How a backup run ended.</summary>
public enum BackupStatus
{
    Pending = 0,
    Running = 1,
    Success = 2,
    Warning = 3,
    Failed = 4,
    Cancelled = 5
}

public enum BackupType
{
    Full = 0,
    Differential = 1,
    Log = 2
}

/// <summary>What kind of fault stopped a run.</summary>
public enum ErrorCategory
{
    Unknown = 0,
    Configuration = 1,
    Network = 2,
    Storage = 3,
    Archive = 4,
    TransferTimeout = 5
}

/// <summary>A job's health as the last runs show it.</summary>
public enum JobHealthState
{
    Unknown = 0,
    Healthy = 1,
    Warning = 2,
    Failed = 3
}

public enum ActiveOperationKind
{
    Backup = 0,
    Restore = 1
}

public enum ScheduleKind
{
    Manual = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Interval = 4,
    EveryNDays = 5,
    EveryNMonths = 6
}

public enum ShadowCopyMode
{
    Off = 0,
    IfPossible = 1,
    Required = 2
}

public enum StorageKind
{
    Ftp = 0,
    Ftps = 1,
    Sftp = 2,
    S3 = 3,
    WebDav = 4,
    NetworkShare = 5,
    /// <summary>
    /// BOX Hub direct transfer (v1.4.8 spec). Sentinel: there is *no*
    /// external storage row. The Hub publishes a transfer on the agent's
    /// behalf and the agent pulls/pushes the archive bytes through the
    /// Hub's chunked endpoints. See <c>HubDirectClient</c>.
    /// </summary>
    HubDirect = 6
}

public enum RestorePhase
{
    Connecting = 0,
    Downloading = 1,
    VerifyingArchive = 2,
    ReadingMetadata = 3,
    Extracting = 4,
    VerifyingFiles = 5,
    Cleanup = 6,
    Completed = 7,
    /// <summary>v1.2: post-extract SQL Server attached-database repair step.</summary>
    RestoringDatabases = 8
}

public enum RestoreStatus
{
    Pending = 0,
    Running = 1,
    Success = 2,
    Warning = 3,
    Failed = 4,
    Cancelled = 5
}
