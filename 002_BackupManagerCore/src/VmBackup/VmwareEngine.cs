/*
 * Backs up and restores VMware machines by building PowerShell scripts that share a connect prefix
 * and a disconnect suffix, running them through PowerShellRunner, and parsing their compressed
 * JSON output. Connection details, the VM id, the destination and the options reach the scripts
 * only as BYY_* environment variables, which BaseEnv builds for each call. Every public method
 * that calls BaseEnv also calls CleanupEnv in finally. BackupAsync sizes the VM, creates a dated
 * folder and checks its free space, and then exports either directly or through a snapshot and two
 * clones. It then checks the artifacts, writes a manifest, optionally verifies the folder and
 * applies retention. RestoreAsync checks and verifies a backup folder, then imports its OVF/OVA.
 */
using System.Text.RegularExpressions;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Utils;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// Export-only (OVF/OVA). No QCOW2/RAW disk-image adapter is implemented.
///
/// Modes:
/// - A powered-off VM is always exported directly with Export-VApp.
/// - CurrentState: vSphere cannot OVF-export a running VM without powering it off,
///   so for a running VM this fails with an explanatory error.
/// - SnapshotConsistent: New-Snapshot (optional quiesce/memory) -> linked clone off the
///   snapshot -> thick full clone of it -> Export-VApp -> cleanup in finally.
///
/// PowerCLI is required: Get-Module -ListAvailable VMware.PowerCLI.
/// All vCenter/ESXi credentials are passed via environment variables or a password file,
/// never interpolated into the script source. Cleanup (Remove-VM/Remove-Snapshot)
/// always runs in finally.
/// </summary>
public sealed class VmwareEngine : IVmBackupEngine
{
    public HypervisorType Type => HypervisorType.Vmware;

    /// <summary>
    /// Shared script head. If PowerCLI is missing, it prints an ok=false JSON line and exits with
    /// code 2 before it reads the password file, which is why CleanupEnv must still delete that
    /// file. Otherwise the script reads and deletes the file (falling back to BYY_VM_PASS) and
    /// connects over https, and any failure throws under the Stop preference.
    /// </summary>
    private const string Prefix = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
if (-not (Get-Module -ListAvailable VMware.PowerCLI)) {
    [pscustomobject]@{ ok = $false; error = 'PowerCLI not installed. Run: Install-Module -Name VMware.PowerCLI -Scope CurrentUser' } | ConvertTo-Json -Compress
    exit 2
}
Import-Module VMware.PowerCLI -ErrorAction Stop
Set-PowerCLIConfiguration -InvalidCertificateAction $env:BYY_VM_SSL -Confirm:$false -Scope Session | Out-Null
$pass = $null
if ($env:BYY_PASS_FILE -and (Test-Path $env:BYY_PASS_FILE)) {
    $pass = (Get-Content $env:BYY_PASS_FILE -Raw).TrimEnd("`r","`n")
    Remove-Item $env:BYY_PASS_FILE -Force -ErrorAction SilentlyContinue
} else {
    $pass = $env:BYY_VM_PASS
}
$sec = ConvertTo-SecureString $pass -AsPlainText -Force
$cred = New-Object System.Management.Automation.PSCredential($env:BYY_VM_USER, $sec)
$server = Connect-VIServer -Server $env:BYY_VM_HOST -Port $env:BYY_VM_PORT -Credential $cred -Protocol https -ErrorAction Stop
if (-not $server) { throw 'Connect-VIServer failed' }

""";
    /// <summary>
    /// Appended after each body script so the session disconnects from every server; a body that
    /// exits early skips it.
    /// </summary>
    private const string Suffix = """

Disconnect-VIServer -Server * -Confirm:$false -ErrorAction SilentlyContinue | Out-Null
""";

    /// <summary>
    /// Builds a fresh variable set for each call, so every script run gets its own password file.
    /// BackupAsync therefore writes two: one here and one inside GetVmSizeBytesAsync.
    /// </summary>
    private static Dictionary<string, string> BaseEnv(VmHost host)
    {
        // A port of 0 becomes 443. IgnoreSslErrors maps to the Ignore or Fail value that the
        // prefix passes to -InvalidCertificateAction.
        var env = new Dictionary<string, string>
        {
            ["BYY_VM_HOST"] = host.HostOrLocal,
            ["BYY_VM_PORT"] = (host.Port == 0 ? 443 : host.Port).ToString(),
            ["BYY_VM_USER"] = host.Username ?? "",
            ["BYY_VM_SSL"] = host.IgnoreSslErrors ? "Ignore" : "Fail"
        };
        // Plaintext never lands on the PowerShell command line. Prefer the
        // pass-file side channel (the inner script reads + deletes it before
        // Connect-VIServer); BYY_VM_PASS is only a last-resort fallback.
        string pass = string.IsNullOrEmpty(host.PasswordEncrypted)
            ? "" : Security.SecretProtector.Unprotect(host.PasswordEncrypted);
        // When no file can be written and the password is empty, neither BYY_PASS_FILE nor
        // BYY_VM_PASS is set, so the prefix converts a null password.
        string? passFile = PowerShellRunner.WritePasswordFile(pass);
        if (passFile != null) env["BYY_PASS_FILE"] = passFile;
        else if (!string.IsNullOrEmpty(pass)) env["BYY_VM_PASS"] = pass;
        return env;
    }

    private static void CleanupEnv(IDictionary<string, string> env)
    {
        // Only BYY_PASS_FILE needs removal, because the other values exist only in this
        // dictionary.
        if (env.TryGetValue("BYY_PASS_FILE", out string? passFile))
            PowerShellRunner.DeletePasswordFile(passFile);
    }

    public async Task<VmEngineVersionInfo> GetEngineInfoAsync(CancellationToken ct = default)
    {
        // Needs no connection or environment, so it skips Prefix and works even when PowerCLI is
        // absent: in that case it prints available=false and exits 0.
        var sb = "$ErrorActionPreference = 'Stop'\n";
        sb += "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n";
        sb += "$m = Get-Module -ListAvailable VMware.PowerCLI | Select-Object -First 1\n";
        sb += "if (-not $m) { [pscustomobject]@{ available = $false; version = '' } | ConvertTo-Json -Compress; exit 0 }\n";
        sb += "[pscustomobject]@{ available = $true; version = $m.Version.ToString() } | ConvertTo-Json -Compress";

        var r = await PowerShellRunner.RunAsync(sb, null, ct, 90);
        // Availability is a plain substring test for true on the output. The version comes from
        // Extract, so it is null when no quoted version appears.
        return new VmEngineVersionInfo
        {
            PowerCliAvailable = r.Ok && r.StdOut.Contains("true", StringComparison.OrdinalIgnoreCase),
            PowerCliVersion = Extract(r.StdOut, "version"),
            Error = r.Ok ? null : "PowerCLI not installed. Run: Install-Module -Name VMware.PowerCLI -Scope CurrentUser"
        };
    }

    /// <summary>
    /// Reads only string-valued JSON fields. For example, {"ok":true,"name":"vc1","version":"8.0"}
    /// with key version gives "8.0". A numeric or boolean value, or a missing key, gives null.
    /// </summary>
    private static string? Extract(string text, string key)
    {
        var m = Regex.Match(text, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Records the outcome on the host itself (LastTestUtc, LastTestOk, LastError) on both paths.
    /// On success it returns a placeholder VmInfo with Id "host" whose ConfigVersion holds the
    /// server version.
    /// </summary>
    public async Task<VmInfo?> TestConnectionAsync(VmHost host, CancellationToken ct = default)
    {
        var env = BaseEnv(host);
        try
        {
            string script = Prefix + """
[pscustomobject]@{ ok = $true; name = $server.Name; version = $server.Version.ToString() } | ConvertTo-Json -Compress
""" + Suffix;
            var r = await PowerShellRunner.RunAsync(script, env, ct, 120);
            if (!r.Ok)
            {
                host.LastTestUtc = DateTime.UtcNow;
                host.LastTestOk = false;
                host.LastError = HyperVEngine.Summarize(r);
                return null;
            }
            host.LastTestUtc = DateTime.UtcNow;
            host.LastTestOk = true;
            host.LastError = null;
            return new VmInfo
            {
                Id = "host",
                Name = host.DisplayName,
                HostId = host.Id,
                Type = HypervisorType.Vmware,
                PowerState = "Host",
                ConfigVersion = Extract(r.StdOut, "version")
            };
        }
        finally { CleanupEnv(env); }
    }

    public async Task<List<VmInfo>> ListVmsAsync(VmHost host, CancellationToken ct = default)
    {
        var env = BaseEnv(host);
        try
        {
            // Emits one compressed JSON object per VM. used is the provisioned space and disks is
            // the sum of disk capacities, both in bytes. A failing size lookup leaves that value
            // at 0 instead of aborting the whole listing.
            string script = Prefix + """
Get-VM | ForEach-Object {
    $used = 0L
    try { $used = [long]($_.ProvisionedSpaceGB * 1GB) } catch {}
    $disks = 0L
    try {
        Get-HardDisk -VM $_ | ForEach-Object { $disks += [long]($_.CapacityGB * 1GB) }
    } catch {}
    [pscustomobject]@{
        id = $_.Id
        name = $_.Name
        state = $_.PowerState.ToString()
        os = $_.GuestId
        cpu = $_.NumCpu
        memMB = $_.MemoryMB
        disks = $disks
        used = $used
        version = [string]$_.Version
    } | ConvertTo-Json -Compress
}
""" + Suffix;
            var r = await PowerShellRunner.RunAsync(script, env, ct, 240);
            if (!r.Ok) throw new InvalidOperationException("VMware list VMs failed: " + HyperVEngine.Summarize(r));
            // The JSON keys match the lowercase VmPs properties. cpu is read as long and narrowed
            // to int.
            var list = PowerShellRunner.DeserializeArray<VmPs>(r.StdOut);
            return list.Select(v => new VmInfo
            {
                Id = v.id ?? "",
                Name = v.name ?? "",
                HostId = host.Id,
                Type = HypervisorType.Vmware,
                PowerState = v.state ?? "unknown",
                GuestOs = v.os ?? "",
                DisksBytes = v.disks,
                UsedBytes = v.used,
                CpuCount = (int)v.cpu,
                MemoryMB = v.memMB,
                ConfigVersion = v.version
            }).ToList();
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Returns 0 when nothing can be parsed. BackupAsync treats 0 as unknown.
    /// </summary>
    public async Task<long> GetVmSizeBytesAsync(VmHost host, string vmId, CancellationToken ct = default)
    {
        var env = BaseEnv(host);
        try
        {
            env["BYY_VM_ID"] = vmId;
            string script = Prefix + """
$vm = Get-VM -Id $env:BYY_VM_ID -ErrorAction Stop
$prov = 0L
try { $prov = [long]($vm.ProvisionedSpaceGB * 1GB) } catch {}
$disks = 0L
try { Get-HardDisk -VM $vm | ForEach-Object { $disks += [long]($_.CapacityGB * 1GB) } } catch {}
[pscustomobject]@{ prov = $prov; disks = $disks } | ConvertTo-Json -Compress
""" + Suffix;
            var r = await PowerShellRunner.RunAsync(script, env, ct, 120);
            // Example: 40 GB provisioned and disks totalling 50 GB give 53,687,091,200 bytes.
            var x = PowerShellRunner.Deserialize<VmSizePs>(r.StdOut);
            // The larger of provisioned space and summed hard-disk capacities.
            long est = Math.Max(x?.prov ?? 0, x?.disks ?? 0);
            return est;
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Order matters: the space check needs the size estimate and the created folder before any
    /// vCenter work starts. Every failure after the folder exists marks it invalid, so RestoreAsync
    /// will refuse it.
    /// </summary>
    public async Task<VmBackupResult> BackupAsync(VmHost host, VmBackupJob job, VmOperation op,
        CancellationToken ct = default, RunHandle? run = null)
    {
        var env = BaseEnv(host);
        try
        {
            long need = await GetVmSizeBytesAsync(host, job.VmId, ct);
            // An unknown size falls back to 16 GiB, which is 17,179,869,184 bytes.
            if (need <= 0) need = 16L * 1024 * 1024 * 1024;
            string dated = VmEngineShared.NewBackupFolder(job); // the export folder
            if (string.IsNullOrEmpty(dated) || !Directory.Exists(dated))
                return VmEngineShared.Fail("cannot create destination folder");

            // A non-null value is the failure message. The folder is marked invalid so that a
            // half-prepared destination is never restored.
            string? spaceFail = VmEngineShared.CheckSpace(dated, need);
            if (spaceFail != null)
            {
                VmEngineShared.MarkInvalid(dated, spaceFail);
                return VmEngineShared.Fail(spaceFail);
            }

            env["BYY_VM_ID"] = job.VmId;
            env["BYY_DEST"] = dated;
            env["BYY_MODE"] = job.Mode.ToString();
            env["BYY_QUIESCE"] = job.Quiesce ? "1" : "0";
            env["BYY_MEM"] = job.IncludeMemory ? "1" : "0";
            // Random 8-hex-character suffixes keep the snapshot and clone names unique across
            // runs. The linked clone takes the clone name plus -l.
            env["BYY_SNAP"] = "BackupYar-" + Guid.NewGuid().ToString("N")[..8];
            env["BYY_CLONE"] = "byy-clone-" + Guid.NewGuid().ToString("N")[..8];

            // A powered-off VM is exported and the script returns; finally still runs but has
            // nothing to remove. For a running VM, the script takes a snapshot, makes a linked
            // clone of that snapshot and then a thick full clone of the linked clone, and exports
            // the full clone. The linked clone is removed and nulled as soon as the full clone
            // exists, so finally does not remove it twice. Cleanup errors cannot replace the
            // reported result; a failed removal only adds cleaned=false. A caught error prints
            // ok=false, and $exitOk stays false, giving exit 1.
            string script = Prefix + """
$mode = ''
$linked = $null
$full = $null
$snap = $null
$exitOk = $false
try {
    $vm = Get-VM -Id $env:BYY_VM_ID -ErrorAction Stop
    $isOn = ($vm.PowerState -eq 'PoweredOn')

    if (-not $isOn) {
        Export-VApp -VM $vm -Destination $env:BYY_DEST -Format OVF -Force -ErrorAction Stop | Out-Null
        $mode = 'offline'
        $exitOk = $true
        [pscustomobject]@{ ok = $true; name = $vm.Name; mode = $mode } | ConvertTo-Json -Compress
        return
    }

    if ($env:BYY_MODE -eq 'CurrentState') {
        # vSphere یک VM روشن را به OVF اکسپورت نمی‌کند (پیش‌نیاز: Power Off).
        # قبلا این حالت روی VM روشن همیشه با یک خطای مبهم شکست می‌خورد.
        throw 'CurrentState export requires the VM to be powered off. Use SnapshotConsistent mode for a running VM.'
    }

    $snap = New-Snapshot -VM $vm -Name $env:BYY_SNAP -Memory:($env:BYY_MEM -eq '1') -Quiesce:($env:BYY_QUIESCE -eq '1') -Confirm:$false -ErrorAction Stop

    $ds = Get-Datastore -VM $vm | Select-Object -First 1

    $linkedParams = @{
        Name             = ($env:BYY_CLONE + '-l')
        VM               = $vm
        LinkedClone      = $true
        ReferenceSnapshot = $snap
        VMHost           = $vm.VMHost
        ErrorAction      = 'Stop'
    }
    if ($ds) { $linkedParams.Datastore = $ds }
    $linked = New-VM @linkedParams

    $fullParams = @{
        Name              = $env:BYY_CLONE
        VM                = $linked
        VMHost            = $vm.VMHost
        DiskStorageFormat = 'Thick'
        ErrorAction       = 'Stop'
    }
    if ($ds) { $fullParams.Datastore = $ds }
    $full = New-VM @fullParams

    Remove-VM -VM $linked -DeletePermanently -Confirm:$false -ErrorAction Stop | Out-Null
    $linked = $null

    Export-VApp -VM $full -Destination $env:BYY_DEST -Format OVF -Force -ErrorAction Stop | Out-Null
    $mode = 'full-clone-from-snapshot'
    $exitOk = $true
    [pscustomobject]@{ ok = $true; name = $vm.Name; mode = $mode } | ConvertTo-Json -Compress
} catch {
    [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
} finally {
    $cleaned = $true
    if ($full) {
        try { Remove-VM -VM $full -DeletePermanently -Confirm:$false -ErrorAction Stop | Out-Null } catch { $cleaned = $false }
    }
    if ($linked) {
        try { Remove-VM -VM $linked -DeletePermanently -Confirm:$false -ErrorAction Stop | Out-Null } catch { $cleaned = $false }
    }
    if ($snap) {
        try { Remove-Snapshot -Snapshot $snap -Confirm:$false -ErrorAction Stop | Out-Null } catch { $cleaned = $false }
    }
    if (-not $cleaned) { [pscustomobject]@{ cleaned = $false } | ConvertTo-Json -Compress }
}
if (-not $exitOk) { exit 1 }
""" + Suffix;

            // The folder is recorded on the operation before the long run, so an operation still
            // in progress already points at its destination.
            op.Status = "Running";
            op.BackupPath = dated;
            var r = await PowerShellRunner.RunAsync(script, env, ct, 28_800);
            op.EndTime = DateTime.UtcNow;

            // The exit code of 1 from the script makes a thrown export, including the CurrentState
            // refusal, fail here.
            if (!r.Ok)
            {
                VmEngineShared.MarkInvalid(dated, "export failed: " + HyperVEngine.Summarize(r));
                return VmEngineShared.Fail("VMware export failed: " + HyperVEngine.Summarize(r));
            }

            // A successful run is still rejected unless the folder contains an .ovf, .ova or .vmdk
            // file.
            var files = VmEngineShared.EnumerateFiles(dated);
            bool hasArtifact = files.Any(f =>
                f.Path.EndsWith(".ovf", StringComparison.OrdinalIgnoreCase) ||
                f.Path.EndsWith(".ova", StringComparison.OrdinalIgnoreCase) ||
                f.Path.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase));
            if (!hasArtifact)
            {
                VmEngineShared.MarkInvalid(dated, "export missing ovf/vmdk");
                return VmEngineShared.Fail("Export-VApp produced no usable OVF/VMDK files");
            }

            // BackupKind is recovered from the mode markers in the output.
            // full-clone-from-snapshot is tested first, then offline. Otherwise the kind is
            // CurrentState.
            var manifest = new VmBackupManifest
            {
                BackupId = op.Id,
                VmId = job.VmId,
                VmName = job.VmName,
                Type = HypervisorType.Vmware,
                Host = host.HostOrLocal,
                StartedUtc = op.StartTime,
                ApplicationConsistent = job.Quiesce,
                BackupKind = r.StdOut.Contains("full-clone-from-snapshot", StringComparison.Ordinal) ? "Snapshot"
                            : r.StdOut.Contains("offline", StringComparison.Ordinal) ? "Offline" : "CurrentState",
                CheckpointType = "",
                Notes = "VMware " + (r.StdOut.Contains("full-clone-from-snapshot", StringComparison.Ordinal)
                                      ? "full-clone-from-snapshot + Export-VApp" : "Export-VApp")
            };
            // The manifest is written before the optional verification, so VerifyFolder can check
            // the folder together with its manifest.
            VmEngineShared.WriteManifest(dated, manifest);

            var res = new VmBackupResult
            {
                Success = true,
                BackupPath = dated,
                Bytes = manifest.SizeBytes,
                VmId = job.VmId,
                VmName = job.VmName,
                SnapshotCleaned = !r.StdOut.Contains("\"cleaned\":false", StringComparison.OrdinalIgnoreCase),
                ApplicationConsistent = job.Quiesce,
                Manifest = manifest
            };

            // If verification fails, the folder is marked invalid and a bare failure is returned
            // without the manifest, and retention is skipped.
            if (job.VerifyAfterBackup)
            {
                var v = VmEngineShared.VerifyFolder(dated, run, ct);
                if (!v.Success)
                {
                    VmEngineShared.MarkInvalid(dated, v.Error ?? "verify failed");
                    return new VmBackupResult { Success = false, Error = v.Error, BackupPath = dated };
                }
            }
            // Retention runs only after a backup that succeeded and, if requested, verified.
            VmEngineShared.ApplyRetention(job);
            return res;
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Guards run in order: the folder must exist, it must not carry the invalid marker, it must
    /// contain an .ovf or .ova, and it must pass verification. vCenter is contacted only after all
    /// of them pass.
    /// </summary>
    public async Task<VmBackupResult> RestoreAsync(VmHost host, VmRestoreRequest request, VmOperation op, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.BackupPath) || !Directory.Exists(request.BackupPath))
            return VmEngineShared.Fail("backup path not found: " + request.BackupPath);
        if (File.Exists(Path.Combine(request.BackupPath!, "backupyar-invalid.marker")))
            return VmEngineShared.Fail("this backup is marked invalid (incomplete export)");

        // The search is recursive and takes the first .ovf found; an .ova is used only when there
        // is no .ovf.
        var ovf = Directory.EnumerateFiles(request.BackupPath!, "*.ovf", SearchOption.AllDirectories).FirstOrDefault()
               ?? Directory.EnumerateFiles(request.BackupPath!, "*.ova", SearchOption.AllDirectories).FirstOrDefault();
        if (ovf == null) return VmEngineShared.Fail("no .ovf/.ova found — restore not possible from this export");

        var verify = VmEngineShared.VerifyFolder(request.BackupPath!);
        if (!verify.Success) return VmEngineShared.Fail("pre-restore verify failed: " + verify.Error);

        // Name priority is NewName, then the manifest VmName, then the OVF file name. For example,
        // with no new name and no manifest name, web01.ovf imports as web01.
        string name = string.IsNullOrWhiteSpace(request.NewName) ? (string.IsNullOrWhiteSpace(verify.Manifest?.VmName) ? Path.GetFileNameWithoutExtension(ovf) : verify.Manifest!.VmName) : request.NewName!;

        var env = BaseEnv(host);
        try
        {
            env["BYY_OVF"] = ovf;
            env["BYY_NAME"] = name;
            env["BYY_DS"] = request.Datastore ?? "";
            // Without TargetHostName the connected host name is used. The script then falls back
            // to the first host when that name matches no VMHost.
            env["BYY_TARGET_HOST"] = request.TargetHostName ?? host.HostOrLocal;
            env["BYY_OVERWRITE"] = request.OverwriteExisting ? "1" : "0";
            // Unless overwrite is set, an existing VM or vApp with the target name stops the
            // import. A datastore that is named but not found also stops it. With overwrite set,
            // an existing VM of that name is removed after that check, and a powered-on one stops
            // the import. With no datastore given, Import-VApp receives no Datastore parameter.
            string script = Prefix + """
if (-not [string]::IsNullOrWhiteSpace($env:BYY_NAME) -and $env:BYY_OVERWRITE -ne '1') {
    $exists = Get-VM -Name $env:BYY_NAME -ErrorAction SilentlyContinue
    if (-not $exists) { $exists = Get-VApp -Name $env:BYY_NAME -ErrorAction SilentlyContinue }
    if ($exists) { throw "VM name '$env:BYY_NAME' already exists on target" }
}
$dsCheck = $null
if (-not [string]::IsNullOrWhiteSpace($env:BYY_DS)) {
    $dsCheck = Get-Datastore -Name $env:BYY_DS -ErrorAction SilentlyContinue
    if (-not $dsCheck) { throw "datastore not found: $env:BYY_DS" }
}
if (-not [string]::IsNullOrWhiteSpace($env:BYY_NAME) -and $env:BYY_OVERWRITE -eq '1') {
    $existing = Get-VM -Name $env:BYY_NAME -ErrorAction SilentlyContinue
    if ($existing) {
        if ($existing.PowerState -eq 'PoweredOn') { throw "VM '$env:BYY_NAME' is powered on — stop it first, then restore with overwrite" }
        Remove-VM -VM $existing -DeletePermanently -Confirm:$false -ErrorAction Stop | Out-Null
    }
}
$importParams = @{
    Source = $env:BYY_OVF
    Name   = $env:BYY_NAME
    ErrorAction = 'Stop'
}
$th = $null
if (-not [string]::IsNullOrWhiteSpace($env:BYY_TARGET_HOST)) {
    $th = Get-VMHost -Name $env:BYY_TARGET_HOST -ErrorAction SilentlyContinue
}
if (-not $th) { $th = Get-VMHost | Select-Object -First 1 }
if ($th) { $importParams.VMHost = $th }
if ($dsCheck) { $importParams.Datastore = $dsCheck }
$vm = Import-VApp @importParams
[pscustomobject]@{ ok = $true; name = $vm.Name; id = $vm.Id } | ConvertTo-Json -Compress
""" + Suffix;
            var r = await PowerShellRunner.RunAsync(script, env, ct, 28_800);
            op.EndTime = DateTime.UtcNow;
            if (!r.Ok)
                return VmEngineShared.Fail("VMware Import-VApp failed: " + HyperVEngine.Summarize(r));
            return new VmBackupResult { Success = true, BackupPath = request.BackupPath };
        }
        finally { CleanupEnv(env); }
    }

    /// <summary>
    /// Verification is synchronous and only wrapped in a completed task, so ct is not used.
    /// </summary>
    public Task<VmBackupResult> VerifyAsync(string backupPath, CancellationToken ct = default)
        => Task.FromResult(VmEngineShared.VerifyFolder(backupPath));

    /// <summary>
    /// The property names are kept lowercase to match the JSON keys emitted by the ListVmsAsync
    /// script.
    /// </summary>
    private sealed class VmPs
    {
        public string? id { get; set; }
        public string? name { get; set; }
        public string? state { get; set; }
        public string? os { get; set; }
        public long cpu { get; set; }
        public long memMB { get; set; }
        public long disks { get; set; }
        public long used { get; set; }
        public string? version { get; set; }
    }
    /// <summary>
    /// Matches the prov and disks keys from the GetVmSizeBytesAsync script. Missing keys stay 0.
    /// </summary>
    private sealed class VmSizePs { public long prov { get; set; } public long disks { get; set; } }
}
