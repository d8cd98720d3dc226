/*
 * Records how many bytes one job's data takes on a storage host, with optional capacity figures, a
 * source and a signature. BuildFileName gives each report its file name.
 */
using System.Globalization;

namespace BackupManager.Core.Model;






public sealed record StorageUsageReport
{
    public const string FileSuffix = ".storage.json";

    public int SchemaVersion { get; init; } = 1;
    public required Guid ReportId { get; init; }
    public required DateTimeOffset MeasuredAtUtc { get; init; }
    public string? ClientName { get; init; }
    public required string MachineName { get; init; }
    public required Guid JobId { get; init; }
    public required string JobName { get; init; }
    public required string StorageHost { get; init; }
    public long OursBytes { get; init; }
    public long? TotalBytes { get; init; }
    public long? FreeBytes { get; init; }
    public string? CapacitySource { get; init; }
    public string? StorageId { get; init; }
    public string? AppVersion { get; init; }
    public string? Signature { get; init; }

    /// <summary>
    /// The UTC time is formatted with the invariant culture, so names sort by measurement time. "N"
    /// writes the ReportId as 32 hex digits without dashes, which keeps two reports from the same
    /// second distinct.
    /// </summary>
    public string BuildFileName() =>
        $"{MeasuredAtUtc.UtcDateTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)}_{ReportId:N}{FileSuffix}";
}
