/*
 * How a Hyper-V checkpoint is taken for a VM backup. The values are explicit, so stored numbers
 * keep their meaning, and ProductionPreferred, at 0, is the default.
 */
namespace BackupManager.Core.VmBackup;

/// <summary>
/// نوع checkpoint Hyper-V:
/// - <see cref="ProductionPreferred"/>: production (با VSS در گست) و در صورت شکست، standard.
/// - <see cref="ProductionOnly"/>: فقط production؛ در صورت شکست به standard برنمی‌گردد.
/// - <see cref="StandardOnly"/>: فقط standard (crash-consistent) بدون تلاش production — برای تست و یا VM بدون نیاز به VSS.
/// </summary>
public enum HyperVCheckpointMode
{
    ProductionPreferred = 0,
    ProductionOnly = 1,
    StandardOnly = 2
}
