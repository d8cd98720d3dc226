using System.Security.Cryptography;

namespace BackupManager.Core.Security;

/// <summary>
/// Код подключения клиента к Центру отчётов: base32 Крокфорда из 10 байт
/// секрета и первых 10 байт SHA-256 от SPKI паспортного ключа клиента.
/// </summary>
public static class HubConnectionCode
{
    /// <summary>
    /// Длина каждой из двух частей в байтах: секрет и отпечаток.
    /// </summary>
    public const int PartLength = 10;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Symbols = 32;

    /// <summary>
    /// 10 байт секрета подключения из криптографического генератора.
    /// </summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(PartLength);

    /// <summary>
    /// Отпечаток паспортного ключа: первые 10 байт SHA-256 от SPKI.
    /// </summary>
    public static byte[] PinOf(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        SHA256.HashData(subjectPublicKeyInfo)[..PartLength];

    /// <summary>
    /// Собирает код из секрета и отпечатка. Ровно 32 знака в группах по четыре.
    /// </summary>
    public static string Format(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> pin)
    {
        if (secret.Length != PartLength || pin.Length != PartLength)
        {
            throw new ArgumentException(
                $"Код подключения собирается из {PartLength} байт секрета и {PartLength} байт отпечатка, а передано {secret.Length} и {pin.Length}.");
        }

        Span<byte> material = stackalloc byte[PartLength + PartLength];
        secret.CopyTo(material);
        pin.CopyTo(material[PartLength..]);

        var chars = new char[39];
        var index = 0;
        for (var symbol = 0; symbol < Symbols; symbol++)
        {
            if (symbol > 0 && symbol % 4 == 0)
            {
                chars[index++] = '-';
            }

            chars[index++] = Alphabet[ReadBits(material, symbol * 5)];
        }

        return new string(chars);
    }

    /// <summary>
    /// Разбирает код: без учёта регистра, пробелы, табуляции, переводы строк
    /// и дефисы пропускаются, I и L считаются 1, O — 0. Возвращает причину
    /// при неверном коде и null при успехе; тогда секрет и отпечаток — по
    /// 10 байт.
    /// </summary>
    public static string? TryParse(string? text, out byte[] secret, out byte[] pin)
    {
        secret = Array.Empty<byte>();
        pin = Array.Empty<byte>();

        var symbols = new List<int>(Symbols);
        foreach (var raw in (text ?? string.Empty).ToUpperInvariant())
        {
            if (raw is ' ' or '-' or '\t' or '\r' or '\n')
            {
                continue;
            }

            var placed = raw is 'I' or 'L' ? '1' : raw is 'O' ? '0' : raw;

            var value = Alphabet.IndexOf(placed);
            if (value < 0)
            {
                return $"в коде подключения есть лишний знак «{raw}»";
            }

            symbols.Add(value);
        }

        if (symbols.Count == 0)
        {
            return "код подключения не введён";
        }

        if (symbols.Count != Symbols)
        {
            return $"в коде подключения {symbols.Count} знаков, а нужно {Symbols} — скопируйте его из центра целиком";
        }

        var material = new byte[PartLength + PartLength];
        for (var symbol = 0; symbol < Symbols; symbol++)
        {
            WriteBits(material, symbol * 5, symbols[symbol]);
        }

        secret = material[..PartLength];
        pin = material[PartLength..];
        return null;
    }

    /// <summary>
    /// Сравнение предъявленного секрета с сохранённым за постоянное время.
    /// </summary>
    public static bool SecretMatches(ReadOnlySpan<byte> presented, ReadOnlySpan<byte> expected) =>
        presented.Length == PartLength
        && expected.Length == PartLength
        && CryptographicOperations.FixedTimeEquals(presented, expected);

    /// <summary>
    /// Bearer для HTTP: base64url без паддинга от секрета.
    /// </summary>
    public static string BearerOf(ReadOnlySpan<byte> secret) =>
        Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Обратное преобразование bearer к секрету: принимает и base64url без
    /// паддинга, и обычный base64 с паддингом. При пустом или неверном вводе
    /// возвращает пустой массив, а не исключение.
    /// </summary>
    public static byte[] SecretFromBearer(string bearer)
    {
        if (string.IsNullOrWhiteSpace(bearer))
        {
            return Array.Empty<byte>();
        }

        var normal = bearer.Trim().Replace('-', '+').Replace('_', '/');
        normal = normal.PadRight(normal.Length + ((4 - (normal.Length % 4)) % 4), '=');
        try
        {
            return Convert.FromBase64String(normal);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Пятибитный блок из байтовой строки, старшие биты вперёд.
    /// </summary>
    private static int ReadBits(ReadOnlySpan<byte> data, int offset)
    {
        var value = 0;
        for (var i = 0; i < 5; i++)
        {
            var bit = offset + i;
            value = (value << 1) | ((data[bit / 8] >> (7 - (bit % 8))) & 1);
        }

        return value;
    }

    /// <summary>
    /// Пятибитный блок обратно в байтовую строку на своём месте.
    /// </summary>
    private static void WriteBits(byte[] data, int offset, int value)
    {
        for (var i = 0; i < 5; i++)
        {
            if (((value >> (4 - i)) & 1) == 1)
            {
                var bit = offset + i;
                data[bit / 8] |= (byte)(1 << (7 - (bit % 8)));
            }
        }
    }
}
