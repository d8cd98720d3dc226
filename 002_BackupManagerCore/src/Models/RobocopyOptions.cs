/*
 * Holds the switch settings that BackupRunner.BuildArguments turns into robocopy flags, with
 * defaults for a new job; Clone gives each job its own independent copy.
 */
namespace BackupManager.Core.Models;

public class RobocopyOptions
{
    /// <summary>
    /// Defaults to true. It is read only for jobs that do not mirror, because /MIR already covers
    /// subdirectories.
    /// </summary>
    public bool CopySubdirectories { get; set; } = true;
    public bool Purge { get; set; }
    public bool Move { get; set; }
    public bool RestartableMode { get; set; }
    public bool BackupMode { get; set; }
    public bool MultiThreaded { get; set; }
    /// <summary>
    /// Used only when MultiThreaded is set, and clamped to 1..128 there, so 0 gives /MT:1.
    /// </summary>
    public int ThreadCount { get; set; } = 8;
    public bool UnbufferedIO { get; set; }
    public bool CopyAll { get; set; }
    public bool CopySecurity { get; set; }
    public bool DirectoryTimestamps { get; set; }
    public bool ExcludeJunctions { get; set; }
    /// <summary>
    /// On by default, but mirror jobs never emit /XO.
    /// </summary>
    public bool ExcludeOlder { get; set; } = true;
    public bool ExcludeNewer { get; set; }
    public bool ExcludeChanged { get; set; }
    public bool ExcludeExtra { get; set; }
    public bool ExcludeLonely { get; set; }
    public bool ArchiveOnly { get; set; }
    public bool ArchiveOnlyReset { get; set; }
    /// <summary>
    /// Negative values are raised to 0 when the flags are built, so -3 becomes /R:0.
    /// </summary>
    public int Retries { get; set; } = 2;
    public int WaitSeconds { get; set; } = 2;
    public bool Verbose { get; set; }
    public bool ListOnly { get; set; }
    public bool ShowFullPath { get; set; }
    public bool IncludeTimestamps { get; set; }

    /// <summary>
    /// A shallow copy is enough because every member is a bool or an int.
    /// </summary>
    public RobocopyOptions Clone() => (RobocopyOptions)MemberwiseClone();
}
