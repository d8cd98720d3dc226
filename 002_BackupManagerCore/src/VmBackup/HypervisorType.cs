/*
 * The hypervisor a VM backup targets, with fixed values: Vmware 0 and HyperV 1.
 */
namespace BackupManager.Core.VmBackup;

public enum HypervisorType
{
    Vmware = 0,
    HyperV = 1,
}
