/*
 * Writes sealed log files and reads them back. Each file starts with the BMLOG1 marker, a 4-byte
 * length and a fresh 32-byte AES key wrapped with the owner's RSA public key using OAEP-SHA256.
 * The reader unwraps that key with the private key and decrypts length-prefixed records laid out
 * as a 12-byte nonce, ciphertext and a 16-byte AES-GCM tag. The writer starts a new file on each
 * UTC day change or once a file reaches 5 MB, and each new file triggers removal of old files by
 * age and total size.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Logging;

/// <summary>
/// لاگ مهروموم‌شده: کلید تصادفی AES-256 برای هر فایل که با RSA عمومی مالک رمز می‌شود؛
/// خواندن فقط با RSA خصوصی ممکن است (کلاینت فقط RSA عمومی دارد). ساخت فایل «ایجاد-تک» است
/// تا فایل موجود بازنویسی نشود.
/// </summary>
public sealed class SealedLogWriter : IDisposable
{
    internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("BMLOG1");
    private const long MaxFileBytes = 5 * 1024 * 1024;

    private readonly RSA _publicKey;
    private readonly string _directory;
    private readonly string _prefix;
    private readonly int _retentionDays;
    private readonly long _maxTotalBytes;
    private FileStream? _stream;
    private DateTime _openedDay;
    private long _size;
    private readonly object _gate = new();
    private byte[] _fileKey = Array.Empty<byte>();

    public SealedLogWriter(string directory, string prefix, string ownerPublicKeyPem,
        int retentionDays, int maxTotalMb)
    {
        _directory = directory;
        _prefix = prefix;
        // Retention of zero or less becomes 1 day, and a total under 10 MB becomes 10 MB; e.g.
        // maxTotalMb 0 gives 10,485,760 bytes.
        _retentionDays = Math.Max(1, retentionDays);
        _maxTotalBytes = Math.Max(10, maxTotalMb) * 1024L * 1024L;
        _publicKey = RSA.Create();
        _publicKey.ImportFromPem(ownerPublicKeyPem.AsSpan());
        Directory.CreateDirectory(directory);
    }

    private void EnsureOpen()
    {
        // The open file is reused only while it is from the current UTC day and under 5 MB;
        // otherwise it is closed and a new one started.
        if (_stream != null && _openedDay == DateTime.UtcNow.Date && _size < MaxFileBytes)
            return;
        CloseQuietly();
        // A new key per file, so one unwrapped key decrypts only that file.
        _fileKey = RandomNumberGenerator.GetBytes(32);
        var wrapped = _publicKey.Encrypt(_fileKey, RSAEncryptionPadding.OaepSHA256);
        var name = $"{_prefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.bmlog";
        // CreateNew fails rather than overwrite an existing file of the same name; FileShare.Read
        // lets readers open it meanwhile.
        _stream = new FileStream(Path.Combine(_directory, name), FileMode.CreateNew,
            FileAccess.Write, FileShare.Read);
        _stream.Write(Magic);
        // The length is in machine byte order, which the reader decodes the same way.
        _stream.Write(BitConverter.GetBytes(wrapped.Length));
        _stream.Write(wrapped);
        _stream.Flush(true);
        _openedDay = DateTime.UtcNow.Date;
        // Counts the header; with a 2048-bit key that is 6 + 4 + 256 = 266 bytes.
        _size = Magic.Length + 4 + wrapped.Length;
        Cleanup();
    }

    private void Cleanup()
    {
        try
        {
            // Sorted oldest first, so the size trim below deletes the oldest files.
            var files = new DirectoryInfo(_directory).GetFiles("*.bmlog").OrderBy(f => f.LastWriteTimeUtc).ToList();
            foreach (var old in files.Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-_retentionDays)).ToList())
            {
                old.Delete();
                files.Remove(old);
            }
            long total = files.Sum(f => f.Length);
            // Stops at one file, so the newest is kept even when it alone exceeds the limit.
            while (total > _maxTotalBytes && files.Count > 1)
            {
                total -= files[0].Length;
                files[0].Delete();
                files.RemoveAt(0);
            }
        }
        catch { }
    }

    private void CloseQuietly()
    {
        try { _stream?.Dispose(); } catch { }
        _stream = null;
    }

    public void Dispose()
    {
        lock (_gate) { CloseQuietly(); _publicKey.Dispose(); }
    }
}

/// <summary>خواندن لاگ‌های مهروموم‌شده با کلید خصوصی مالک (ابزار پشتیبانی).</summary>
public static class SealedLogReader
{
    public static IEnumerable<string> ReadLines(string path, RSA ownerPrivateKey)
    {
        // ReadWrite sharing is needed to open a file the writer still holds open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var magic = new byte[SealedLogWriter.Magic.Length];
        if (stream.Read(magic) != magic.Length || !magic.AsSpan().SequenceEqual(SealedLogWriter.Magic))
            throw new InvalidDataException("فایل لاگ معتبر نیست (امضای BMLOG1 پیدا نشد).");
        var lenBytes = new byte[4];
        // A header cut short yields no lines rather than an error.
        if (stream.Read(lenBytes) != 4) yield break;
        var wrapped = new byte[BitConverter.ToInt32(lenBytes)];
        if (stream.Read(wrapped) != wrapped.Length) yield break;
        var key = ownerPrivateKey.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        while (stream.Read(lenBytes) == 4)
        {
            var len = BitConverter.ToInt32(lenBytes);
            // A record must hold at least the 12-byte nonce and 16-byte tag; a shorter, over-8 MB
            // or truncated record ends reading.
            if (len < 12 + 16) break;
            if (len > 8 * 1024 * 1024) break;
            var entry = new byte[len];
            if (stream.Read(entry) != len) break;
            // E.g. a 128-byte record holds 100 bytes of plaintext.
            var plain = new byte[len - 28];
            using (var gcm = new AesGcm(key, 16))
            {
                var nonce = entry.AsSpan(0, 12);
                var cipher = entry.AsSpan(12, len - 28);
                var tag = entry.AsSpan(len - 16, 16);
                // Decrypt throws if the tag does not match, so an altered record stops enumeration
                // with an exception.
                gcm.Decrypt(nonce, cipher, tag, plain);
            }
            yield return Encoding.UTF8.GetString(plain);
        }
    }
}
