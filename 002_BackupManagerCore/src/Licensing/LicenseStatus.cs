/*
 * Possible outcomes of a license check, plus the kinds of remote destination a backup can target.
 */
using System.Security.Cryptography;

namespace BackupManager.Core.Licensing;

public enum LicenseStatus
{
    /// <summary>
    /// As the first member with value 0, this is what an unset LicenseStatus holds.
    /// </summary>
    NotActivated,
    Valid,
    Expired,
    HardwareMismatch,
    Invalid,
    /// <summary>Valid signature, but the server has since flipped the license to inactive.</summary>
    Suspended,
    /// <summary>No local evidence at all AND the server couldn't be reached — refuse closed.</summary>
    ServerUnknown
}

public enum RemoteDestination { Ftp, Sftp, Share, CompanyCloud, PrivateCloud, GoogleDrive }
