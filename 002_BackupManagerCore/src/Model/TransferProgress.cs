namespace BackupManager.Core.Model;

/// Progress of a single upload: bytes sent out of the total, updated as the file goes up.
public readonly record struct TransferProgress(long BytesTransferred, long TotalBytes)
{
    /// Share of the file already sent, 0–1; null while the total is unknown.
    public double? Fraction => TotalBytes <= 0
        ? null
        : Math.Clamp(BytesTransferred / (double)TotalBytes, 0, 1);
}
