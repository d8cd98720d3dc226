/*
 * Runs Hyper-V backup, restore, VM listing and connection tests by building PowerShell scripts and
 * running them through PowerShellRunner, either in-process for a local host or over a WinRM
 * session to a remote one. Each host-bound operation gets a base environment from BaseEnv (host,
 * user, local flag, and a password file or variable), adds its own BYY_* values, prepends the
 * shared Prefix script, and calls CleanupEnv in a finally block. The scripts report back as
 * compact JSON on standard output. The C# side reads that JSON through small DTO classes, regex
 * extraction or substring tests, and Summarize turns a failure into a short redacted message. A
 * backup chains a size query, destination checks, the export script, artifact checks, a manifest,
 * optional verification and retention. A restore locates a configuration file in the backup folder
 * and imports it.
 */
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Security;

namespace BackupManager.Core.VmBackup;

public sealed class HyperVEngine : IVmBackupEngine
{
    public HypervisorType Type => HypervisorType.HyperV;
    /// <summary>
    /// Property names are lower-case so they match the JSON keys the VM-listing script emits for
    /// each VM; disks is the summed VHD file size in bytes and memMB is the assigned memory in MiB.
    /// </summary>
    private sealed class VmPs { public string? id { get; set; } public string? name { get; set; } public string? state { get; set; } public string? os { get; set; } public long cpu { get; set; } public long memMB { get; set; } public long disks { get; set; } public string? version { get; set; } }
    /// <summary>
    /// Shape of the ok:false object that the listing, backup and restore scripts write from their
    /// catch blocks; ErrorFromJson reads it to pull the error text out of standard output.
    /// </summary>
    private sealed class PsFail { public bool ok { get; set; } public string? error { get; set; } }

    /// <summary>
    /// Prepended to every script: it makes errors terminating, hides progress output and forces
    /// UTF-8 output so the JSON survives the pipe. New-ByyCred reads the password file if there is
    /// one, deleting it right after reading, and uses BYY_HV_PASS otherwise; with no value it
    /// returns $null, and New-ByySession then opens the session with the current account. For a
    /// local host New-ByySession returns $null, so Invoke-Byy runs the block in-process; the remote
    /// session is always removed in finally.
    /// </summary>
    private const string Prefix = @"$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.Encoding]::UTF8

function New-ByyCred {
    $pass = $null
    if ($env:BYY_PASS_FILE -and (Test-Path $env:BYY_PASS_FILE)) {
        $pass = (Get-Content $env:BYY_PASS_FILE -Raw).TrimEnd(""`r"",""`n"")
        Remove-Item $env:BYY_PASS_FILE -Force -ErrorAction SilentlyContinue
    } else {
        $pass = $env:BYY_HV_PASS
    }
    if (-not $pass) { return $null }
    $sec = ConvertTo-SecureString $pass -AsPlainText -Force
    New-Object System.Management.Automation.PSCredential($env:BYY_HV_USER, $sec)
}

function New-ByySession {
    if ($env:BYY_HV_LOCAL -eq '1') { return $null }
    $cred = New-ByyCred
    try {
        if ($cred) { New-PSSession -ComputerName $env:BYY_HV_HOST -Credential $cred -ErrorAction Stop }
        else { New-PSSession -ComputerName $env:BYY_HV_HOST -ErrorAction Stop }
    } catch {
        throw (""cannot open a WinRM session to '"" + $env:BYY_HV_HOST + ""': "" + $_.Exception.Message + "" — for a LOCAL Hyper-V, leave the host field empty or use 'localhost'; for a remote one, run 'Enable-PSRemoting -Force' on it and use an account in 'Hyper-V Administrators'."")
    }
}

function Invoke-Byy {
    param([scriptblock]$Block, [hashtable]$Vars)
    $s = New-ByySession
    try {
        if ($s) {
            # متغیرهای محیطی پروسه‌ی محلی در WinRM Session دیده نمی‌شوند؛
            # قبلا فقط $Block فرستاده می‌شد و روی Host ریموت همه‌ی
            # $env:BYY_* خالی بودند. الان Vars هم می‌رود و روی Host
            # محیط ست می‌شود، در finally هم پاک می‌شود.
            Invoke-Command -Session $s -ScriptBlock {
                param($b, $a)
                if ($a) { foreach ($k in $a.Keys) { Set-Item -Path ('env:' + $k) -Value ([string]$a[$k]) } }
                try { & ([scriptblock]::Create([string]$b)) }
                finally { if ($a) { foreach ($k in $a.Keys) { Remove-Item -Path ('env:' + $k) -ErrorAction SilentlyContinue } } }
            } -ArgumentList $Block, $Vars
        }
        else { & $Block }
    } finally {
        if ($s) { Remove-PSSession $s | Out-Null }
    }
}";

    /// <summary>
    /// Builds the environment shared by all host-bound scripts; callers add their own BYY_* keys to
    /// the returned dictionary and must hand it to CleanupEnv in a finally block so the password
    /// file does not outlive the call.
    /// </summary>
    private static Dictionary<string, string?> BaseEnv(VmHost host)
    {
        var env = new Dictionary<string, string?>
        {
            ["BYY_HV_HOST"] = host.HostOrLocal,
            ["BYY_HV_USER"] = host.Username ?? "",
            ["BYY_HV_LOCAL"] = host.IsLocalHyperV ? "1" : "0"
        };
        // An empty stored secret skips Unprotect and yields an empty password.
        var pass = string.IsNullOrEmpty(host.PasswordEncrypted) ? "" : SecretProtector.Unprotect(host.PasswordEncrypted);
        // a local temp file, deleted by the scripts as soon as read;
        // the environment is only the fallback when no file could be written
        var f = PowerShellRunner.WritePasswordFile(pass);
        // The environment fallback is used only for a non-empty password, so with no file and no
        // password neither key is set and the script sees no password at all.
        if (f != null) env["BYY_PASS_FILE"] = f;
        else if (!string.IsNullOrEmpty(pass)) env["BYY_HV_PASS"] = pass;
        return env;
    }

    // Remove the temp password file if one was used (scripts normally delete it first).
    private static void CleanupEnv(IDictionary<string, string?> env)
    {
        if (env.TryGetValue("BYY_PASS_FILE", out var f)) PowerShellRunner.DeletePasswordFile(f);
    }

    /// <summary>
    /// Returns a localized message when a local Hyper-V operation would run without elevation or
    /// Hyper-V admin rights, otherwise null; remote hosts always get null here.
    /// </summary>
    private static string? LocalPrivilegeBlocker(VmHost host)
    {
        if (!host.IsLocalHyperV) return null;
        if (VmPrivileges.IsElevatedOrHyperVAdmin()) return null;
        return Loc.T("vm.need_admin");
    }

    /// <summary>
    /// Runs with no environment and a 60-second limit, outside Invoke-Byy, so it reports the
    /// Hyper-V module on this machine, not on any VmHost.
    /// </summary>
    public async Task<VmEngineVersionInfo> GetEngineInfoAsync(CancellationToken ct = default)
    {
        var ps = Prefix + @"$m = Get-Module -ListAvailable Hyper-V | Select-Object -First 1
if (-not $m) { [pscustomobject]@{ available = $false; version = '' } | ConvertTo-Json -Compress; exit 0 }
[pscustomobject]@{ available = $true; version = $m.Version.ToString() } | ConvertTo-Json -Compress";
        var r = await PowerShellRunner.RunAsync(ps, null, ct, 60);
        // Availability needs both a successful run and "true" somewhere in the output; the
        // not-found branch emits version '' and Extract returns that as an empty string rather
        // than null.
        return new VmEngineVersionInfo
        {
            HyperVModuleAvailable = r.Ok && r.StdOut.Contains("true", StringComparison.OrdinalIgnoreCase),
            HyperVVersion = Extract(r.StdOut, "version"),
            Error = r.Ok ? null : "Hyper-V PowerShell module not found. Install Hyper-V management tools / RSAT."
        };
    }

    /// <summary>
    /// Returns the value of the first "key":"value" pair in compact JSON; only quoted values match,
    /// so {"version":"abc"} gives "abc", a numeric value gives null, and an escaped quote cuts the
    /// value short.
    /// </summary>
    private static string? Extract(string text, string key)
    {
        var m = Regex.Match(text, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Records the outcome on the host itself (LastTestUtc, LastTestOk, LastError) for the
    /// privilege block, a failed run and a success, and returns a placeholder VmInfo with Id "host"
    /// on success or null otherwise.
    /// </summary>
    public async Task<VmInfo?> TestConnectionAsync(VmHost host, CancellationToken ct = default)
    {
        var blocker = LocalPrivilegeBlocker(host);
        if (blocker is not null)
        {
            host.LastTestUtc = DateTime.UtcNow;
            host.LastTestOk = false;
            host.LastError = blocker;
            return null;
        }
        var env = BaseEnv(host);
        try
        {
            var ps = Prefix + @"Invoke-Byy {
    $h = Get-VMHost -ErrorAction Stop
    [pscustomobject]@{ ok = $true; name = $h.Name; version = $h.VersionString } | ConvertTo-Json -Compress
}";
            // 120-second limit; a non-OK result stores the summarized error on the host and
            // returns null instead of throwing.
            var r = await PowerShellRunner.RunAsync(ps, env, ct, 120);
            if (!r.Ok) { host.LastTestUtc = DateTime.UtcNow; host.LastTestOk = false; host.LastError = Summarize(r); return null; }
            host.LastTestUtc = DateTime.UtcNow;
            host.LastTestOk = true;
            host.LastError = null;
            // ConfigVersion here carries the host's VersionString from the script's "version" key,
            // not a VM configuration version.
            return new VmInfo
            {
                Id = "host",
                Name = host.DisplayName,
                HostId = host.Id,
                Type = HypervisorType.HyperV,
                PowerState = "Host",
                ConfigVersion = Extract(r.StdOut, "version")
            };
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Unlike TestConnectionAsync, this throws InvalidOperationException both on a privilege block
    /// and on a failed run, with the script's own error text appended by Summarize.
    /// </summary>
    public async Task<List<VmInfo>> ListVmsAsync(VmHost host, CancellationToken ct = default)
    {
        var blocker = LocalPrivilegeBlocker(host);
        if (blocker is not null) throw new InvalidOperationException(blocker);
        var env = BaseEnv(host);
        try
        {
            // Per-VM disk size is the sum of Get-VHD FileSize over the attached drives, with
            // lookup errors ignored, so an unreadable disk only lowers the total. An empty VM list
            // is thrown as an error, which the outer catch emits as ok:false JSON with exit 1; the
            // caller therefore reports a failure instead of returning an empty list.
            var ps = Prefix + @"$r = $null
try {
    $r = Invoke-Byy -Vars $null -Block {
        $list = @()
        Get-VM -ErrorAction Stop | ForEach-Object {
            $disks = 0L
            try {
                Get-VMHardDiskDrive -VM $_ -ErrorAction SilentlyContinue | ForEach-Object {
                    $vhd = Get-VHD -Path $_.Path -ErrorAction SilentlyContinue
                    if ($vhd) { $disks += $vhd.FileSize }
                }
            } catch {}
            $list += [pscustomobject]@{
                id = $_.Id.ToString()
                name = $_.Name
                state = $_.State.ToString()
                os = $_.GuestOS
                cpu = $_.ProcessorCount
                memMB = [long]($_.MemoryAssigned / 1MB)
                disks = $disks
                version = $_.Version
            }
        }
        if ($list.Count -eq 0) { throw 'Get-VM returned no virtual machines.' }
        $list | ConvertTo-Json -Compress
    }
} catch {
    [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
    exit 1
}
if (-not $r) { exit 1 }
$r";
            var r = await PowerShellRunner.RunAsync(ps, env, ct, 180);
            if (!r.Ok) throw new InvalidOperationException(Loc.T("vm.list_failed") + " " + Summarize(r));
            // Each JSON object maps onto VmPs; missing strings become "" (state becomes "unknown")
            // and the processor count is narrowed to int.
            return PowerShellRunner.DeserializeArray<VmPs>(r.StdOut).Select(v => new VmInfo
            {
                Id = v.id ?? "",
                Name = v.name ?? "",
                HostId = host.Id,
                Type = HypervisorType.HyperV,
                PowerState = v.state ?? "unknown",
                GuestOs = v.os ?? "",
                DisksBytes = v.disks,
                CpuCount = (int)v.cpu,
                MemoryMB = v.memMB,
                ConfigVersion = v.version
            }).ToList();
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Returns the summed file size in bytes of the VM's virtual disks, or 0 when the output yields
    /// no bytes value; r.Ok and the privilege blocker are not checked, and BackupAsync replaces 0
    /// or less with a default.
    /// </summary>
    public async Task<long> GetVmSizeBytesAsync(VmHost host, string vmId, CancellationToken ct = default)
    {
        var env = BaseEnv(host);
        try
        {
            // The VM id reaches the local script through the environment, and the script forwards
            // it in $vars so a remote session sees it too.
            env["BYY_VM_ID"] = vmId;
            var ps = Prefix + @"$vars = @{ BYY_VM_ID = $env:BYY_VM_ID }
Invoke-Byy -Vars $vars -Block {
    $vm = Get-VM -Id $env:BYY_VM_ID -ErrorAction Stop
    $disks = 0L
    Get-VMHardDiskDrive -VM $vm -ErrorAction SilentlyContinue | ForEach-Object {
        $vhd = Get-VHD -Path $_.Path -ErrorAction SilentlyContinue
        if ($vhd) { $disks += [long]$vhd.FileSize }
    }
    [pscustomobject]@{ bytes = $disks } | ConvertTo-Json -Compress
}";
            var r = await PowerShellRunner.RunAsync(ps, env, ct, 120);
            return PowerShellRunner.Deserialize<VmSizePs>(r.StdOut)?.bytes ?? 0L;
        }
        finally { CleanupEnv(env); }
    }

    private sealed class VmSizePs { public long bytes { get; set; } }

    /// <summary>
    /// The steps depend on each other: the size estimate feeds the free-space check, the dated
    /// folder must exist before the export writes into it, and op.Status is set only after every
    /// pre-check has passed. Failures after the folder exists mark it invalid.
    /// </summary>
    public async Task<VmBackupResult> BackupAsync(VmHost host, VmBackupJob job, VmOperation op,
        CancellationToken ct = default, RunHandle? run = null)
    {
        var blocker = LocalPrivilegeBlocker(host);
        if (blocker is not null) return VmEngineShared.Fail(blocker);
        var env = BaseEnv(host);
        try
        {
        long vmBytes = await GetVmSizeBytesAsync(host, job.VmId, ct);
        // An unknown size (0 or negative) falls back to 8 GiB, 8 × 1024³ = 8,589,934,592 bytes,
        // for the space check.
        if (vmBytes <= 0) vmBytes = 8L * 1024 * 1024 * 1024;

        // A null, empty or non-existent folder path aborts before anything is exported.
        var dated = VmEngineShared.NewBackupFolder(job);
        if (string.IsNullOrEmpty(dated) || !Directory.Exists(dated))
            return VmEngineShared.Fail("cannot create destination folder");
        var spaceErr = CheckDestinationAndSpace(host, dated, vmBytes);
        if (spaceErr != null)
        {
            VmEngineShared.MarkInvalid(dated, spaceErr);
            return VmEngineShared.Fail(spaceErr);
        }

        env["BYY_VM_ID"] = job.VmId;
        env["BYY_DEST"] = dated;
        // The checkpoint name is "BackupYar-" plus the first 8 hex digits of a new GUID, e.g.
        // BackupYar-3f2a9c1d, so both the script and CleanupSnapshotAsync can find exactly this
        // checkpoint by name.
        env["BYY_SNAP"] = "BackupYar-" + Guid.NewGuid().ToString("N")[..8];

        // ProductionPreferred with PreferProductionCheckpoint false becomes StandardOnly; every
        // other combination passes CheckpointMode through. The script then picks Standard for
        // StandardOnly, ProductionOnly for ProductionOnly and Production for anything else.
        var ckpt = (job.CheckpointMode == HyperVCheckpointMode.ProductionPreferred && !job.PreferProductionCheckpoint)
            ? HyperVCheckpointMode.StandardOnly
            : job.CheckpointMode;
        env["BYY_CKPT"] = ckpt.ToString();
        env["BYY_MODE"] = job.Mode.ToString();

        // There are three paths. CurrentState exports the live VM with no checkpoint and reports
        // consistent false. A VM that is not Running is exported directly and reported consistent.
        // Otherwise a named checkpoint is taken, exported with Export-VMSnapshot and removed. With
        // ProductionPreferred a failed checkpoint is retried as Standard with a warning, while
        // other modes rethrow. The last line turns any output lacking "ok":true into exit 1.
        var ps = Prefix + @"$vars = @{
    BYY_VM_ID = $env:BYY_VM_ID
    BYY_DEST  = $env:BYY_DEST
    BYY_SNAP  = $env:BYY_SNAP
    BYY_CKPT  = $env:BYY_CKPT
    BYY_MODE  = $env:BYY_MODE
}
$r = $null
try {
    $r = Invoke-Byy -Vars $vars -Block {
        $vm = Get-VM -Id $env:BYY_VM_ID -ErrorAction Stop

        if ($env:BYY_MODE -eq 'CurrentState') {
            Export-VM -VM $vm -Path $env:BYY_DEST -ErrorAction Stop
            [pscustomobject]@{ ok = $true; name = $vm.Name; mode = 'current-state'; consistent = $false } | ConvertTo-Json -Compress
            return
        }

        if ($vm.State -ne 'Running') {
            Export-VM -VM $vm -Path $env:BYY_DEST -ErrorAction Stop
            [pscustomobject]@{ ok = $true; name = $vm.Name; mode = 'offline-export'; consistent = $true } | ConvertTo-Json -Compress
            return
        }

        $consistent = $false
        $warnings = @()
        $ckptMode = $env:BYY_CKPT

        # Checkpoint-VM پارامتر -SnapshotType ندارد (مستندات رسمی:
        # فقط Name/SnapshotName/VM/CimSession/AsJob/Passthru).
        # نوع Checkpoint را باید روی خود VM با Set-VM -CheckpointType
        # تنظیم کرد؛ پس مقدار قبلی را ذخیره و در finally برمی‌گردانیم
        # تا تنظیمات Host/VMs/QVM کاربر عوض نشود.
        $desired = 'Production'
        if ($ckptMode -eq 'StandardOnly') { $desired = 'Standard' }
        elseif ($ckptMode -eq 'ProductionOnly') { $desired = 'ProductionOnly' }
        $prevType = $null
        try { $prevType = $vm.CheckpointType.ToString() } catch { }
        try {
            Set-VM -VM $vm -CheckpointType $desired -ErrorAction Stop
            $snap = Checkpoint-VM -VM $vm -SnapshotName $env:BYY_SNAP -Passthru -ErrorAction Stop
            if ($desired -eq 'Standard') { $warnings += 'Standard checkpoint (crash-consistent) requested' }
        } catch {
            if ($ckptMode -eq 'ProductionPreferred') {
                $warnings += 'Production checkpoint failed, using Standard (crash-consistent): ' + $_.Exception.Message
                Set-VM -VM $vm -CheckpointType Standard -ErrorAction Stop
                $snap = Checkpoint-VM -VM $vm -SnapshotName $env:BYY_SNAP -Passthru -ErrorAction Stop
            } else { throw }
        } finally {
            if ($prevType) {
                try { Set-VM -VM $vm -CheckpointType $prevType -ErrorAction Stop } catch { $warnings += 'could not restore CheckpointType' }
            }
        }

        $snapObj = Get-VMSnapshot -VM $vm | Where-Object Name -eq $env:BYY_SNAP | Select-Object -First 1
        if (-not $snapObj) { throw 'checkpoint was not created' }

        # نوع واقعی Checkpoint: وقتی Guest از VSS پشتیبانی نکند،
        # Production **بی‌صدا** به Standard تبدیل می‌شود و هیچ
        # استثنایی نمی‌دهد. پس نباید از $desired نتیجه گرفت؛ باید
        # نوع خودِ Snapshot خوانده شود و در Manifest همان ثبت شود.
        $actual = ''
        try { $actual = $snapObj.CheckpointType.ToString() } catch { }
        if (-not $actual) { $actual = 'Standard' }
        $consistent = ($actual -eq 'Production')

        if ($ckptMode -eq 'ProductionOnly' -and $actual -ne 'Production') {
            try { Remove-VMSnapshot -VMSnapshot $snapObj -Confirm:$false -ErrorAction SilentlyContinue } catch { }
            throw ""production checkpoint was not created (hypervisor created '$actual'); aborted because of ProductionOnly""
        }
        if ($ckptMode -eq 'ProductionPreferred' -and $actual -ne 'Production') {
            $warnings += ""production checkpoint not supported by guest; hypervisor created '$actual' (crash-consistent)""
        }

        Export-VMSnapshot -VMSnapshot $snapObj -Path $env:BYY_DEST -ErrorAction Stop

        $cleaned = $true
        try {
            Remove-VMSnapshot -VMSnapshot $snapObj -Confirm:$false -ErrorAction Stop
        } catch {
            $cleaned = $false
            $warnings += 'snapshot cleanup failed: ' + $_.Exception.Message
        }
        [pscustomobject]@{
            ok = $true
            name = $vm.Name
            mode = 'export-vmsnapshot'
            consistent = $consistent
            checkpointType = $actual
            cleaned = $cleaned
            warning = ($warnings -join ' | ')
        } | ConvertTo-Json -Compress
    }
} catch {
    [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
    exit 1
}
if (-not $r) {
    [pscustomobject]@{ ok = $false; error = 'export returned no result' } | ConvertTo-Json -Compress
    exit 1
}
$r
if (($r -join ' ') -notmatch '""ok""\s*:\s*true') { exit 1 }";
        // Status and path are recorded on the operation before the export starts; EndTime is set
        // once the script returns, whether it succeeded or failed.
        op.Status = "Running";
        op.BackupPath = dated;

        // A cancelled export still removes its checkpoint, with a token that is not cancelled.
        var export = PowerShellRunner.RunAsync(ps, env, ct, 6 * 3600);
        try { await export; }
        catch (OperationCanceledException) { await CleanupSnapshotAsync(host, job.VmId, env["BYY_SNAP"]!, CancellationToken.None); throw; }
        var r = await export;
        op.EndTime = DateTime.UtcNow;
        // A failed script marks the dated folder invalid and removes the checkpoint by name, since
        // the script may have failed after creating it.
        if (!r.Ok)
        {
            VmEngineShared.MarkInvalid(dated, "export failed: " + Summarize(r));
            await CleanupSnapshotAsync(host, job.VmId, env["BYY_SNAP"]!, CancellationToken.None);
            return VmEngineShared.Fail("Hyper-V export failed: " + Summarize(r));
        }

        // The export lands in a subfolder named after the VM, which is located through the
        // sanitized job name; the dated folder itself is used when no such subfolder exists.
        var vmDir = Path.Combine(dated, VmEngineShared.Sanitize(job.VmName));
        var root = Directory.Exists(vmDir) ? vmDir : dated;

        // A successful script is still rejected unless at least one disk (.vhdx, .avhdx, .vhd) or
        // configuration (.vmcx) file exists somewhere under root; in that case the invalid mark
        // goes on root, not on the dated folder.
        bool hasArtifacts = VmEngineShared.EnumerateFiles(root).Any(f =>
            f.Path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ||
            f.Path.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) ||
            f.Path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) ||
            f.Path.EndsWith(".vmcx", StringComparison.OrdinalIgnoreCase));
        if (!hasArtifacts)
        {
            VmEngineShared.MarkInvalid(root, "export missing vhdx/vmcx — restore not possible");
            return VmEngineShared.Fail("export produced no usable VM files (vhdx/vmcx)");
        }

        // Results are read by substring tests on the raw JSON. For example, output with mode
        // export-vmsnapshot, "checkpointType":"Standard" and "consistent":false gives Standard and
        // false. An offline export gives Offline and true, and current-state gives an empty type
        // and false.
        bool isOffline = r.StdOut.Contains("offline-export", StringComparison.Ordinal);
        bool isCurrentState = r.StdOut.Contains("current-state", StringComparison.Ordinal);
        var checkpointType = isOffline ? "Offline"
            : isCurrentState ? ""
            : (r.StdOut.Contains("\"checkpointType\":\"Production\"", StringComparison.OrdinalIgnoreCase) ? "Production" : "Standard");
        bool consistent = isOffline || (!isCurrentState && r.StdOut.Contains("\"consistent\":true", StringComparison.OrdinalIgnoreCase));
        // Cleaned defaults to true and turns false only when the script reported "cleaned":false,
        // so the offline and current-state paths, which take no checkpoint, count as cleaned.
        bool cleaned = !r.StdOut.Contains("\"cleaned\":false", StringComparison.OrdinalIgnoreCase);

            // The manifest goes into root, the same folder that is verified and returned as
            // BackupPath.
            var manifest = new VmBackupManifest
            {
                BackupId = op.Id,
                VmId = job.VmId,
                VmName = job.VmName,
                Type = HypervisorType.HyperV,
                Host = host.HostOrLocal,
                StartedUtc = op.StartTime,
                ApplicationConsistent = consistent,
                BackupKind = isOffline ? "Offline" : isCurrentState ? "CurrentState" : "Snapshot",
                CheckpointType = checkpointType,
                Notes = isCurrentState ? "Hyper-V Export-VM (current state)" : "Hyper-V Export-VMSnapshot"
            };
            VmEngineShared.WriteManifest(root, manifest);

            // Bytes is read from the manifest after WriteManifest has run on it.
            var result = new VmBackupResult
            {
                Success = true,
                BackupPath = root,
                Bytes = manifest.SizeBytes,
                VmId = job.VmId,
                VmName = job.VmName,
                SnapshotCleaned = cleaned,
                ApplicationConsistent = manifest.ApplicationConsistent,
                Manifest = manifest
            };

            // A failed verification marks root invalid and returns before retention runs, so older
            // backups are not pruned because of a bad new one.
            if (job.VerifyAfterBackup)
            {
                var v = VmEngineShared.VerifyFolder(root, run, ct);
                if (!v.Success)
                {
                    VmEngineShared.MarkInvalid(root, v.Error ?? "verify failed");
                    return new VmBackupResult { Success = false, Error = v.Error, BackupPath = root };
                }
            }

            // Retention runs only after a backup has been written and, if requested, verified.
            VmEngineShared.ApplyRetention(job);
            return result;
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Best-effort removal of the named checkpoint. It builds its own environment and password
    /// file, does nothing when the VM no longer exists, uses -ErrorAction Continue so removal
    /// errors do not stop the script, and logs any exception as a warning instead of throwing.
    /// </summary>
    private async Task CleanupSnapshotAsync(VmHost host, string vmId, string snapName, CancellationToken ct)
    {
        var env = BaseEnv(host);
        try
        {
        env["BYY_VM_ID"] = vmId;
        env["BYY_SNAP"] = snapName;
        var ps = Prefix + @"$vars = @{
    BYY_VM_ID = $env:BYY_VM_ID
    BYY_SNAP  = $env:BYY_SNAP
}
Invoke-Byy -Vars $vars -Block {
    $vm = Get-VM -Id $env:BYY_VM_ID -ErrorAction SilentlyContinue
    if ($vm) {
        Get-VMSnapshot -VM $vm | Where-Object Name -eq $env:BYY_SNAP | Remove-VMSnapshot -Confirm:$false -ErrorAction Continue
    }
}";
        // The run result is not inspected; only exceptions reach the warning log.
        await PowerShellRunner.RunAsync(ps, env, ct, 120);
        } catch (Exception ex) { Logging.AppLogger.Warning("Hyper-V snapshot cleanup failed: " + ex.Message); }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Pre-checks run in order: privilege, backup folder present, no invalid marker, a
    /// configuration file found, and a full folder verification. The script is built only after all
    /// of them pass.
    /// </summary>
    public async Task<VmBackupResult> RestoreAsync(VmHost host, VmRestoreRequest request, VmOperation op, CancellationToken ct = default)
    {
        var blocker = LocalPrivilegeBlocker(host);
        if (blocker is not null) return VmEngineShared.Fail(blocker);
        if (string.IsNullOrWhiteSpace(request.BackupPath) || !Directory.Exists(request.BackupPath))
            return VmEngineShared.Fail("backup path not found: " + request.BackupPath);
        if (File.Exists(Path.Combine(request.BackupPath, "backupyar-invalid.marker")))
            return VmEngineShared.Fail("this backup is marked invalid (incomplete export)");

        var vmcx = FindVmConfig(request.BackupPath);
        if (vmcx == null)
            return VmEngineShared.Fail("no .vmcx/.vmrs found — restore not possible from this export");

        var verify = VmEngineShared.VerifyFolder(request.BackupPath, null, default);
        if (!verify.Success)
            return VmEngineShared.Fail("pre-restore verify failed: " + verify.Error);

        // The VM path is pre-created only for a local host, where this process's file system is
        // the host's; errors are ignored and left for Import-VM to report.
        if (!string.IsNullOrWhiteSpace(request.VmPath) && host.IsLocalHyperV)
        {
            try { Directory.CreateDirectory(request.VmPath); } catch { }
        }

        // Read the exported VM name from the manifest before parameterizing
        // the script through environment variables.
        var originalVmName = "";
        // The manifest's VM name is the fallback target for the name-conflict check when no new
        // name is given; a missing or unreadable manifest leaves it empty, and with no NewName
        // either, no conflict check runs.
        try
        {
            var mfPath = Path.Combine(request.BackupPath, "backupyar-manifest.json");
            if (File.Exists(mfPath))
                originalVmName = Newtonsoft.Json.JsonConvert.DeserializeObject<VmBackupManifest>(File.ReadAllText(mfPath))?.VmName ?? "";
        }
        catch { }

        var env = BaseEnv(host);
        try
        {
        env["BYY_VMCX"] = vmcx;
        env["BYY_NEWNAME"] = request.NewName ?? "";
        env["BYY_ORIGNAME"] = originalVmName;
        env["BYY_VMPATH"] = request.VmPath ?? "";
        env["BYY_NEWID"] = request.GenerateNewId ? "1" : "0";
        env["BYY_POWERON"] = request.PowerOnAfterRestore ? "1" : "0";
        env["BYY_OVERWRITE"] = request.OverwriteExisting ? "1" : "0";

        // The target name is NewName, or else the manifest name. An existing VM with that name is
        // an error unless overwrite is set, and even then a running one is refused. Rename runs
        // only for an explicit NewName, and Start-VM only when BYY_POWERON is 1. The VM is then
        // re-read by id so the reported state reflects any start.
        var ps = Prefix + @"$vars = @{
    BYY_VMCX    = $env:BYY_VMCX
    BYY_NEWNAME = $env:BYY_NEWNAME
    BYY_ORIGNAME = $env:BYY_ORIGNAME
    BYY_VMPATH  = $env:BYY_VMPATH
    BYY_NEWID   = $env:BYY_NEWID
    BYY_POWERON = $env:BYY_POWERON
    BYY_OVERWRITE = $env:BYY_OVERWRITE
}
$r = $null
try {
    $r = Invoke-Byy -Vars $vars -Block {
        $targetName = $env:BYY_NEWNAME
        if ([string]::IsNullOrWhiteSpace($targetName)) { $targetName = $env:BYY_ORIGNAME }

        if (-not [string]::IsNullOrWhiteSpace($targetName)) {
            $existing = Get-VM -Name $targetName -ErrorAction SilentlyContinue
            if ($existing) {
                if ($env:BYY_OVERWRITE -ne '1') {
                    throw ""VM name '$targetName' already exists on target host — enter a new name or enable overwrite""
                }
                if ($existing.State -eq 'Running') {
                    throw ""VM '$targetName' is running — stop it first, then restore with overwrite""
                }
                # چک‌باکس Overwrite قبلا فقط چک تداخل را رد می‌کرد و
                # هیچ چیزی را بازنویسی نمی‌کرد؛ Import-VM روی ماشین
                # موجود شکست می‌خورد.
                Remove-VM -VM $existing -Force -ErrorAction Stop
            }
        }

        # Path = مسیر خودِ VMCX (تنها پارامتری که منبع را مشخص می‌کند).
        # قبلا $imp.Path با پوشه‌ی مقصد بازنویسی می‌شد و Import-VM
        # همیشه شکست می‌خورد.
        #
        # Copy همیشه روشن است: بدون Copy، Import-VM فایل‌های بکاپ را
        # «in-place» به وضعیت اجرایی VM تبدیل می‌کند و بعد Retention
        # همان دیسکی را پاک می‌کند که VM در حال اجرا از آن استفاده
        # می‌کند.
        $imp = @{ Path = $env:BYY_VMCX; Copy = $true; ErrorAction = 'Stop' }
        if ($env:BYY_NEWID -eq '1') { $imp.GenerateNewId = $true }
        if (-not [string]::IsNullOrWhiteSpace($env:BYY_VMPATH)) {
            $imp.VirtualMachinePath = $env:BYY_VMPATH
            $imp.VhdDestinationPath = $env:BYY_VMPATH
        }
        $vm = Import-VM @imp
        if (-not [string]::IsNullOrWhiteSpace($env:BYY_NEWNAME)) {
            Rename-VM -VM $vm -NewName $env:BYY_NEWNAME -ErrorAction Stop
        }
        if ($env:BYY_POWERON -eq '1') { Start-VM -VM $vm -ErrorAction Stop }
        $vm = Get-VM -Id $vm.Id
        [pscustomobject]@{ ok = $true; name = $vm.Name; id = $vm.Id.ToString(); state = $vm.State.ToString() } | ConvertTo-Json -Compress
    }
} catch {
    [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
    exit 1
}
if (-not $r) { exit 1 }
$r
if (($r -join ' ') -notmatch '""ok""\s*:\s*true') { exit 1 }";

        var r = await PowerShellRunner.RunAsync(ps, env, ct, 6 * 3600);
        op.EndTime = DateTime.UtcNow;
        // Success returns only the backup path; the JSON with the imported VM's name, id and state
        // is not parsed.
        if (!r.Ok) return VmEngineShared.Fail("Hyper-V Import-VM failed: " + Summarize(r));
        return new VmBackupResult { Success = true, BackupPath = request.BackupPath };
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Verification runs synchronously and the token is not passed on.
    /// </summary>
    public Task<VmBackupResult> VerifyAsync(string backupPath, CancellationToken ct = default)
        => Task.FromResult(VmEngineShared.VerifyFolder(backupPath));

    private static string? CheckDestinationAndSpace(VmHost host, string dest, long vmBytes)
    {
        // REMOTE HOST: a local path is meaningless on the remote machine and
        // the export service could not write there reliably — require a UNC
        // path so the export actually lands where both machines can see it.
        if (!host.IsLocalHyperV && !IsUncPath(dest))
            return "remote Hyper-V host needs a UNC destination (\\\\server\\share\\...) so the export lands on a share both machines can see; got: " + dest;
        // Local hosts, and remote ones with a UNC path, go on to the free-space check against the
        // estimated VM size.
        return VmEngineShared.CheckSpace(dest, vmBytes);
    }

    /// <summary>
    /// Both slash styles count: \\srv\share and //srv/share are UNC, while D:\backups is not.
    /// </summary>
    private static bool IsUncPath(string path)
        => path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// Searches all subfolders for *.vmcx first, and for *.vmrs only if no usable .vmcx is found.
    /// Within a pattern, the shortest path containing "Virtual Machines" wins; otherwise the
    /// shortest path without a Snapshots folder segment is used. Example: root\VM\Snapshots\a.vmcx
    /// and root\VM\Virtual Machines\b.vmcx yield b.vmcx. If only snapshot .vmcx files exist, the
    /// .vmrs pass runs, and null follows if that pass finds nothing usable either.
    /// </summary>
    internal static string? FindVmConfig(string root)
    {
        static bool UnderVirtualMachines(string f) =>
            f.Contains("Virtual Machines", StringComparison.OrdinalIgnoreCase);

        if (!Directory.Exists(root)) return null;
        foreach (var pattern in new[] { "*.vmcx", "*.vmrs" })
        {
            var files = Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).ToList();
            if (files.Count == 0) continue;

            var preferred = files.Where(UnderVirtualMachines).OrderBy(f => f.Length).ToList();
            if (preferred.Count > 0) return preferred[0];

            var notSnapshot = files.Where(f => !HasSegment(root, f, "Snapshots")).OrderBy(f => f.Length).ToList();
            if (notSnapshot.Count > 0) return notSnapshot[0];
        }
        return null;
    }

    /// <summary>
    /// Compares whole path segments relative to root, case-insensitively, so a file name that
    /// merely contains the word does not match; any path error counts as no match.
    /// </summary>
    private static bool HasSegment(string root, string file, string segment)
    {
        try
        {
            var rel = Path.GetRelativePath(root, file);
            return rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                      .Any(s => s.Equals(segment, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the message in this order: an ok:false error from the script's JSON; then standard
    /// output, when it is non-blank and standard error is only CLIXML; then standard error, or
    /// standard output if standard error is blank. The text is redacted and cut to 800 characters.
    /// </summary>
    internal static string Summarize(PsResult r)
    {
        var fromJson = ErrorFromJson(r.StdOut);
        if (fromJson is not null) return fromJson;
        var msg = !string.IsNullOrWhiteSpace(r.StdOut) && IsClixml(r.StdErr) ? r.StdOut : (string.IsNullOrWhiteSpace(r.StdErr) ? r.StdOut : r.StdErr);
        msg = Redact(msg);
        return msg.Length > 800 ? msg[..800] : msg;
    }

    private static string? ErrorFromJson(string stdout)
    {
        // Only output that contains an "ok" key is parsed, and only ok:false with a non-blank
        // error yields a message; success JSON returns null.
        if (string.IsNullOrWhiteSpace(stdout)) return null;
        if (!stdout.Contains("\"ok\"", StringComparison.Ordinal)) return null;
        var env = PowerShellRunner.Deserialize<PsFail>(stdout);
        if (env is { ok: false } && !string.IsNullOrWhiteSpace(env.error)) return Redact(env.error);
        return null;
    }

    /// <summary>
    /// Replaces the names of the password-carrying variables with *** in the message text.
    /// </summary>
    private static string Redact(string msg)
        => msg.Replace("BYY_PASS_FILE", "***").Replace("BYY_HV_PASS", "***").Replace("BYY_VM_PASS", "***");

    /// <summary>
    /// Detects PowerShell's CLIXML-serialized stream by its header or by the &lt;Objs Version=
    /// element; Summarize then prefers standard output over it.
    /// </summary>
    private static bool IsClixml(string? s)
        => !string.IsNullOrWhiteSpace(s) && (s.Contains("#< CLIXML", StringComparison.Ordinal) || s.Contains("<Objs Version=", StringComparison.Ordinal));
}
