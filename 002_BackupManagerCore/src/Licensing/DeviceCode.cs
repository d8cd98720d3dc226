using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace BackupManager.Core.Licensing;

/// <summary>
/// Код устройства: короткий код железа, ключа или установки.
/// </summary>
/// <remarks>
/// Код получается из SHA-256. Он записывается знаками, которые легко и узнать, и ввести:
/// <c>XXXX-XXXX-XXXX-XXXX</c>. Из латинского алфавита убраны буквы, похожие на цифры
/// (<c>O</c>/<c>0</c>, <c>I</c>/<c>1</c>). Последний знак сверяет остальные, чтобы случайная
/// опечатка не выдавалась за чужое устройство.
/// </remarks>
public static class DeviceCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Полная длина кода без разделителей.</summary>
    public const int Length = 16;

    /// <summary>
    /// Код по открытому ключу (SubjectPublicKeyInfo): пятнадцать знаков из его SHA-256 и знак проверки.
    /// </summary>
    public static string FromPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var hash = SHA256.HashData(subjectPublicKeyInfo);

        var symbols = new char[Length];
        for (var i = 0; i < Length - 1; i++)
            symbols[i] = Alphabet[ReadBits(hash, i * 5, 5)];

        symbols[^1] = CheckSymbol(symbols.AsSpan(0, Length - 1));
        return Format(symbols);
    }

    /// <summary>
    /// Код из готового 32-байтного отпечатка с заданным первым знаком: <c>H</c> значит код железа,
    /// <c>K</c> — код установки. Первый знак должен быть из алфавита кодов.
    /// </summary>
    public static string FromDigest(char prefix, ReadOnlySpan<byte> hash)
    {
        if (Alphabet.IndexOf(prefix) < 0)
            throw new ArgumentException($"Первый знак кода «{prefix}» не из алфавита кодов.", nameof(prefix));

        var symbols = new char[Length];
        symbols[0] = prefix;
        for (var i = 1; i < Length - 1; i++)
            symbols[i] = Alphabet[ReadBits(hash, (i - 1) * 5, 5)];

        symbols[^1] = CheckSymbol(symbols.AsSpan(0, Length - 1));
        return Format(symbols);
    }

    /// <summary>Код по открытому ключу в Base64.</summary>
    public static string FromPublicKey(string subjectPublicKeyInfoBase64)
        => FromPublicKey(Convert.FromBase64String(subjectPublicKeyInfoBase64));

    /// <summary>
    /// Код по открытому ключу сертификата эмитента.
    /// </summary>
    public static string ForAuthority(X509Certificate2 authority)
        => FromPublicKey(authority.PublicKey.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Код, приведённый к одной записи, или null, если это не код вовсе. Разделители и регистр
    /// неважны. Похожие на вид буквы, ноль и единица приводятся к знакам алфавита. Опечатку внутри
    /// ловит знак проверки.
    /// </summary>
    public static string? Normalize(string? input)
        => TryNormalize(input, out var code, out _) ? code : null;

    /// <summary>
    /// Код с объяснением, почему его нельзя принять, — чтобы окно ввода показало человеку не
    /// «неверный формат», а что именно не так. Тот же разбор, что у <see cref="Normalize"/>.
    /// </summary>
    public static bool TryNormalize(string? input, out string? code, out string? problem)
    {
        code = null;
        if (string.IsNullOrWhiteSpace(input))
        {
            problem = "код не введён";
            return false;
        }

        var symbols = new StringBuilder(Length);
        foreach (var ch in input)
        {
            if (char.IsWhiteSpace(ch) || ch is '-' or '_' or '–' or '—') continue;

            var symbol = Canonical(char.ToUpperInvariant(ch));
            if (Alphabet.IndexOf(symbol) < 0)
            {
                problem = $"в коде есть знак «{ch}», которого в кодах не бывает";
                return false;
            }
            symbols.Append(symbol);
        }

        if (symbols.Length != Length)
        {
            problem = $"в коде {Length} знаков, а введено {symbols.Length}";
            return false;
        }

        var text = symbols.ToString();
        if (CheckSymbol(text.AsSpan(0, Length - 1)) != text[^1])
        {
            problem = "код введён с опечаткой: последний знак проверки не сходится";
            return false;
        }

        code = Format(text.ToCharArray());
        problem = null;
        return true;
    }

    /// <summary>
    /// Обозначают ли две записи один и тот же код, как бы они ни были введены. Запись, которая
    /// не является кодом, не совпадает ни с чем.
    /// </summary>
    public static bool AreSame(string? left, string? right)
    {
        var a = Normalize(left);
        var b = Normalize(right);
        return a is not null && b is not null && string.Equals(a, b, StringComparison.Ordinal);
    }

    // Латинские O, I, L и кириллические буквы, похожие на знаки алфавита, приводятся к этим знакам.
    private static char Canonical(char symbol) => symbol switch
    {
        'O' or 'О' => '0',
        'I' or 'L' => '1',
        'А' => 'A',
        'В' => 'B',
        'Е' => 'E',
        'З' => '3',
        'К' => 'K',
        'М' => 'M',
        'Н' => 'H',
        'Р' => 'P',
        'С' => 'C',
        'Т' => 'T',
        'У' => 'Y',
        'Х' => 'X',
        _ => symbol,
    };

    private static char CheckSymbol(ReadOnlySpan<char> symbols)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(symbols.ToArray()));
        return Alphabet[hash[0] >> 3];
    }

    private static int ReadBits(ReadOnlySpan<byte> data, int offset, int count)
    {
        var value = 0;
        for (var i = 0; i < count; i++)
        {
            var bit = offset + i;
            value = (value << 1) | ((data[bit / 8] >> (7 - bit % 8)) & 1);
        }
        return value;
    }

    private static string Format(char[] symbols)
        => $"{new string(symbols, 0, 4)}-{new string(symbols, 4, 4)}-{new string(symbols, 8, 4)}-{new string(symbols, 12, 4)}";
}
