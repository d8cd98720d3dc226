/*
 * Every engine method is asynchronous and takes a cancellation token that defaults to none, so
 * callers may omit it. The host-bound calls receive the connection profile as an argument, while
 * VerifyAsync needs only a backup path and can run with no host reachable. BackupAsync and
 * RestoreAsync both take the VmOperation record the caller already holds and return a
 * VmBackupResult. BackupAsync adds an optional run handle after the token, so a caller passing a
 * run handle must pass or name the token first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BackupManager.Core.VmBackup
{
    /// <summary>
    /// Uniform abstraction over each hypervisor's own backup mechanism
    /// (Hyper-V WMI, VMware VDDK/CLI, Proxmox vzdump, ...). One implementation per
    /// <see cref="HypervisorType"/>; the manager and runner route through this
    /// interface so the scheduler/history/email/restore plumbing is identical
    /// across backend types.
    ///
    /// Host-specific operations take a <see cref="VmHost"/> rather than holding one so the
    /// engine singletons are stateless and safely reusable across concurrent
    /// jobs (e.g. a daily run for 5 Proxmox hosts).
    /// </summary>
    public interface IVmBackupEngine
    {
        /// <summary>Which hypervisor this engine drives. Used by the routing layer to pick the right engine for a job or restore request.</summary>
        HypervisorType Type { get; }

        /// <summary>Probes the local environment for the engine's own tooling — e.g. <c>vmware-vdiskmanager</c> on PATH for VMware.</summary>
        Task<VmEngineVersionInfo> GetEngineInfoAsync(CancellationToken ct = default);

        /// <summary>Verifies the connection profile works (auth succeeds, the API answers). Does not touch any VM.</summary>
        Task<VmInfo> TestConnectionAsync(VmHost host, CancellationToken ct = default);

        /// <summary>Enumerates every VM the host knows about (running, stopped, paused — everything).</summary>
        Task<List<VmInfo>> ListVmsAsync(VmHost host, CancellationToken ct = default);

        /// <summary>Returns the configured (assigned) size of a VM's storage — sum of every disk — in bytes.</summary>
        Task<long> GetVmSizeBytesAsync(VmHost host, string vmId, CancellationToken ct = default);

        /// <summary>Backs up a VM. The call may take minutes-to-hours; cancellation must be honoured.</summary>
        /// <param name="op">The operation record to attach the engine-emitted log lines to.</param>
        Task<VmBackupResult> BackupAsync(VmHost host, VmBackupJob job, VmOperation op, CancellationToken ct = default, Monitoring.RunHandle? run = null);

        /// <summary>Restores a VM from an existing disk image according to the request. Returns a <see cref="VmBackupResult"/> with the operation outcome.</summary>
        Task<VmBackupResult> RestoreAsync(VmHost host, VmRestoreRequest request, VmOperation op, CancellationToken ct = default);

        /// <summary>Verifies the backup at <paramref name="backupPath"/>. No VM is created.</summary>
        Task<VmBackupResult> VerifyAsync(string backupPath, CancellationToken ct = default);
    }

    /// <summary>The two operational modes a VM backup job can run in.</summary>
    public enum VmBackupMode
    {
        /// <summary>Create a temporary snapshot, back up the snapshot contents, then delete the snapshot.</summary>
        SnapshotConsistent,

        /// <summary>Back up the VM's live state directly without taking a snapshot.</summary>
        CurrentState
    }

    /// <summary>
    /// Members take integer values from 0 in declaration order (Backup = 0 through ListVms = 3), so
    /// inserting one before the end renumbers the rest wherever the numeric value is stored.
    /// TestConnection and ListVms mirror the interface methods of the same names; size lookup and
    /// verification have no kind here.
    /// </summary>
    public enum VmOperationKind { Backup, Restore, TestConnection, ListVms }
    /// <summary>
    /// Manual is declared first, so it is value 0 and the default of any unassigned VmScheduleKind
    /// field.
    /// </summary>
    public enum VmScheduleKind { Manual, Daily, Weekly, Monthly }
}
