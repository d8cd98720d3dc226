/*
 * Init-only certificate description where only the thumbprint must be set; subject and issuer
 * default to empty strings.
 */
using System;

namespace BackupManager.Core.Ipc;

public sealed record StorageCertificateInfo {
    public required string Thumbprint { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string Issuer { get; init; } = string.Empty;
    /// <summary>
    /// Unlike nullable dates elsewhere, unset validity dates stay at default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidToUtc { get; init; }
    public bool SelfSigned { get; init; }
}
