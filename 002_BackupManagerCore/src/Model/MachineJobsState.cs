namespace BackupManager.Core.Model;

/// <summary>
/// Tray-to-AppServer status envelope. Used for the reported-state side panel; it is
/// never authoritative for desired state.
/// </summary>
public sealed record MachineJobsStateFile
{
    /// <summary>File extension for the signed status envelope.</summary>
    public const string FileExtension = ".jobs-state.json";

    /// <summary>Status-envelope schema version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Canonical <see cref="MachineJobsState"/> JSON.</summary>
    public required string Payload { get; init; }

    /// <summary>Base64 ECDSA P-256 signature over <see cref="Payload"/>.</summary>
    public required string Signature { get; init; }
}

/// <summary>Reported local state for an untrusted side panel display.</summary>
public sealed record MachineJobsState
{
    /// <summary>Reporting machine name.</summary>
    public required string MachineName { get; init; }

    /// <summary>Reporting machine key tag.</summary>
    public required string MachineKeyTag { get; init; }

    /// <summary>Reporting product/app version; empty when unknown.</summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>UTC reporting time.</summary>
    public required DateTimeOffset ReportedAtUtc { get; init; }

    /// <summary>Whether the reporting machine allows central management.</summary>
    public bool ManagementAllowed { get; init; }

    /// <summary>Last serial Tray applied.</summary>
    public long AppliedSerial { get; init; }

    /// <summary>UTC time Tray applied <see cref="AppliedSerial"/>, when known.</summary>
    public DateTimeOffset? AppliedAtUtc { get; init; }

    /// <summary>Status text such as idle, pending, applied, partial, rejected, failed.</summary>
    public string Status { get; init; } = "idle";

    /// <summary>Optional operator-facing diagnostic message.</summary>
    public string? Message { get; init; }

    /// <summary>Serial Tray failed to apply, when known.</summary>
    public long? FailedSerial { get; init; }

    /// <summary>Reported local job names. Passwords and secret refs are not included.</summary>
    public IReadOnlyList<MachineJobInfo> Jobs { get; init; } = Array.Empty<MachineJobInfo>();
}

/// <summary>Small local job summary used by the hub side panel.</summary>
public sealed record MachineJobInfo
{
    /// <summary>Job id.</summary>
    public required Guid Id { get; init; }

    /// <summary>Job name.</summary>
    public required string Name { get; init; }

    /// <summary>Whether Tray considers the job enabled.</summary>
    public bool Enabled { get; init; }

    /// <summary>Whether the job is managed by the hub.</summary>
    public bool ManagedByHub { get; init; }

    /// <summary>Client name, when known.</summary>
    public string? ClientName { get; init; }

    /// <summary>Source summary.</summary>
    public string Sources { get; init; } = string.Empty;

    /// <summary>Storage summary.</summary>
    public string Storage { get; init; } = string.Empty;

    /// <summary>Schedule summary.</summary>
    public string Schedule { get; init; } = string.Empty;
}
