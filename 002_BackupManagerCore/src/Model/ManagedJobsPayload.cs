using BackupManager.Core.Models;

namespace BackupManager.Core.Model;

/// <summary>
/// Plaintext body of a <see cref="ManagedJobsPayload"/> after the wrapping AES key decrypts.
/// Canonical form is JSON with sorted keys; signatures cover the canonical bytes.
/// </summary>
public sealed record ManagedJobsPayload
{
    /// <summary>Machine this payload targets. Defense-in-depth vs cross-machine replay.</summary>
    public required string MachineName { get; init; }

    /// <summary>Public-key tag of the target machine.</summary>
    public required string MachineKeyTag { get; init; }

    /// <summary>Strictly greater than the last applied serial on this machine, else reject.</summary>
    public required long Serial { get; init; }

    /// <summary>UTC issuance time, for diagnostics and serial-rollback detection.</summary>
    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>Job definitions; machine-specific sources allowed.</summary>
    public IReadOnlyList<BackupJob> Jobs { get; init; } = Array.Empty<BackupJob>();

    /// <summary>Sealed SMB / SFTP / backend credentials; keys are stable secret refs.</summary>
    public IReadOnlyList<ManagedSecret> Secrets { get; init; } = Array.Empty<ManagedSecret>();
}

/// <summary>Sealed credential entry inside a managed-jobs payload.</summary>
public sealed record ManagedSecret
{
    /// <summary>Stable reference like <c>cred:&lt;guid1&gt;:&lt;guid2&gt;</c>.</summary>
    public required string SecretId { get; init; }

    /// <summary>Base64-encoded DPAPI ciphertext; bound to (target machine, target user).</summary>
    public required string Sealed { get; init; }
}
