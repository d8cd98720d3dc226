/*
 * Lists reasons an archive entry path can be rejected; None is zero, the default value.
 */
namespace BackupManager.Core.Security;

public enum ArchiveEntryRejectionReason
{
    None,
    Empty,
    NullCharacter,
    AbsolutePath,
    DriveQualified,
    ParentTraversal,
    AlternateDataStream,
    InvalidCharacter,
    OutsideDestination
}
