/*
 * Encrypts a backup file into a chunked AES-GCM container and decrypts it back. Both directions
 * derive the key from the password and a random per-file salt kept in the header. Encryption
 * writes the magic and the salt, then, for each plaintext block, its length, nonce, ciphertext and
 * tag. Decryption checks the magic, derives the key again and reads that layout back block by
 * block.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Security;

/// <summary>
/// رمزنگاری فایل‌های بکاپ با AES-256-GCM (داده‌محور، بدون dependency خارجی).
/// Format: [MAGIC(6)="BYENC1"][SALT(16)] then repeating chunks
///   [CLEN(4, LE int)][NONCE(12)][CIPHER(CLEN)][TAG(16)]
/// هر chunk مستقل احراز هویت می‌شود (نونس از salt + اندیس chunk — بدون تکرار کلید/نونس).
/// </summary>
public static class BackupFileCrypto
{
    private static readonly byte[] Magic = "BYENC1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    // PBKDF2 — تعادل عدلانه بین رمزگشایی تک‌دستگاهی و frقویت brute-force
    private const int Iterations = 100_000;
    // chunk ساده و سبک برای حافظه کم
    private const int ChunkPlainSize = 64 * 1024;

    /// <summary>
    /// A missing, short or unreadable file yields false rather than an exception.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var fs = File.OpenRead(path);
            if (fs.Length < Magic.Length) return false;
            var head = new byte[Magic.Length];
            fs.ReadExactly(head);
            return head.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    /// <summary>
    /// The same password and stored salt always rebuild the same 32-byte key; if either one
    /// differs, every chunk fails authentication.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Iterations,
            HashAlgorithmName.SHA256, KeySize);

    public static async Task EncryptFileAsync(string inputPath, string outputPath, string password, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = DeriveKey(password, salt);
        await using var fin = File.OpenRead(inputPath);
        await using var fout = File.Create(outputPath);
        await fout.WriteAsync(Magic, ct);
        await fout.WriteAsync(salt, ct);
        // A new salt per file gives a new key per file, so chunk indices restarting at zero never
        // reuse a key and nonce pair.
        using var aes = new AesGcm(key, TagSize);

        var buffer = new byte[ChunkPlainSize];
        var cipherBuf = new byte[ChunkPlainSize];
        var tag = new byte[TagSize];
        long chunkIndex = 0;
        int read;
        while ((read = await fin.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            var nonce = NonceFor(salt, chunkIndex);
            aes.Encrypt(nonce, buffer.AsSpan(0, read), cipherBuf.AsSpan(0, read), tag);
            // The length is this chunk's plaintext size, usually 65536, with a shorter last chunk;
            // for example, a 135536-byte file gives 65536, 65536 and 4464.
            var lenBytes = BitConverter.GetBytes(read);
            await fout.WriteAsync(lenBytes, ct);
            await fout.WriteAsync(nonce, ct);
            await fout.WriteAsync(cipherBuf.AsMemory(0, read), ct);
            await fout.WriteAsync(tag, ct);
            chunkIndex++;
        }
    }

    public static async Task DecryptFileAsync(string inputPath, string outputPath, string password, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        await using var fin = File.OpenRead(inputPath);
        var header = new byte[Magic.Length];
        await fin.ReadExactlyAsync(header, ct);
        if (!header.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("File is not a ZenvoMex encrypted backup.");
        var salt = new byte[SaltSize];
        await fin.ReadExactlyAsync(salt, ct);
        var key = DeriveKey(password, salt);
        using var aes = new AesGcm(key, TagSize);
        await using var fout = File.Create(outputPath);

        var lenBuf = new byte[sizeof(int)];
        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var cipher = new byte[ChunkPlainSize];
        var plain = new byte[ChunkPlainSize];

        // Reading stops at end of file after the last tag; a length field cut short is corrupt.
        // Each chunk's nonce must be the one its position gives, so reordered or repeated chunks
        // are rejected.
        long chunkIndex = 0;
        int lenRead;
        while ((lenRead = await fin.ReadAtLeastAsync(lenBuf, lenBuf.Length, throwOnEndOfStream: false, ct)) > 0)
        {
            if (lenRead < lenBuf.Length)
                throw new InvalidDataException("Corrupt encrypted backup (chunk length).");
            int cipherLen = BitConverter.ToInt32(lenBuf, 0);
            // Lengths outside 1 to 65536 are rejected, so the reads stay inside the fixed buffers.
            if (cipherLen <= 0 || cipherLen > ChunkPlainSize)
                throw new InvalidDataException("Corrupt encrypted backup (chunk length).");
            await fin.ReadExactlyAsync(nonce, ct);
            if (!nonce.AsSpan().SequenceEqual(NonceFor(salt, chunkIndex++)))
                throw new InvalidDataException("Corrupt encrypted backup (chunk order).");
            await fin.ReadExactlyAsync(cipher.AsMemory(0, cipherLen), ct);
            await fin.ReadExactlyAsync(tag, ct);
            // A wrong password or an altered chunk fails the tag check here and throws; chunks
            // decrypted before it are already in the output file.
            aes.Decrypt(nonce, cipher.AsSpan(0, cipherLen), tag, plain.AsSpan(0, cipherLen));
            await fout.WriteAsync(plain.AsMemory(0, cipherLen), ct);
        }
    }

    /// <summary>
    /// For salt bytes 00 through 0F and chunk 2, the nonce is 00 01 02 03 followed by the index in
    /// BitConverter byte order, which is 02 00 00 00 00 00 00 00 on little-endian hardware.
    /// </summary>
    private static byte[] NonceFor(byte[] salt, long chunkIndex)
    {
        // 4 بایت اول salt + 8 بایت اندیس chunk — 12 بایت
        var nonce = new byte[NonceSize];
        System.Array.Copy(salt, 0, nonce, 0, NonceSize - sizeof(long));
        BitConverter.GetBytes(chunkIndex).CopyTo(nonce, NonceSize - sizeof(long));
        return nonce;
    }
}
