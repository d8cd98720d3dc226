/*
 * Builds a per-machine identifier by joining the processor identifier variable, the system
 * volume's serial and the machine name, hashing the result with SHA-256 and formatting part of the
 * hash. Each input has a fixed fallback text, so an identifier is always produced, only with less
 * machine-specific input.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Licensing;

public static class HardwareIdProvider
{
    /// <summary>
    /// Win32 call used only for the volume serial; the name buffers are passed as null with size
    /// zero because the names aren't needed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    /// <summary>
    /// Lazy's default thread-safe mode makes concurrent first callers share a single computation.
    /// </summary>
    private static readonly Lazy<string> Cached = new(GetHardwareIdUncached);

    /// <summary>
    /// Machine fingerprint derived from the processor identifier, the system volume's
    /// serial number and the machine name, hashed and grouped as XXXX-XXXX-XXXX-XXXX-XXXX.
    ///
    /// Resolved once per process and cached: the inputs are stable for the lifetime of
    /// the process.
    /// </summary>
    public static string GetHardwareId() => Cached.Value;

    private static string GetHardwareIdUncached()
    {
        var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "UNKNOWN-CPU";
        var diskSerial = GetSystemVolumeSerial();
        var parts = new[] { cpu, diskSerial, Environment.MachineName };

        var raw = string.Join("|", parts);
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 20 hex characters, which come from the first 10 of the 32 hash bytes.
        var hex = Convert.ToHexString(hashBytes).Substring(0, 20);

        // 20 / 4 gives five groups of four characters, joined by hyphens.
        return string.Join("-", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string GetSystemVolumeSerial()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            if (GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0))
                return serial.ToString("X8");

            return "NO-VOLUME-SERIAL";
        }
        catch
        {
            return "NO-VOLUME-SERIAL";
        }
    }
}
