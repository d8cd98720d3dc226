/*
 * Reduces an organisation name to a comparison key by lowercasing it, turning ё into е and
 * punctuation into spaces, and stripping legal-form words from both ends; Same compares two such
 * keys.
 */
using System.Text;

namespace BackupManager.Core.Naming;

/// <summary>Нормализация имени организации для сопоставления ключа клиента и поля «Организация» в свойствах сервера.</summary>
public static class ClientKey
{
    private static readonly HashSet<string> LegalForms = new(StringComparer.Ordinal)
    {
        "ооо", "оао", "зао", "пао", "ао", "аоо", "ип", "нко", "ано", "нп",
        "тсж", "снт", "гуп", "муп", "фгуп", "мбу", "мку", "гбу", "чп", "пкф", "тоо",
        "фирма", "компания", "ooo", "oao", "zao", "pao", "ao", "ip", "llc", "ltd", "inc", "gmbh", "co"
    };

    public static string? Normalize(string? clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
        {
            return null;
        }

        var sb = new StringBuilder(clientName.Length);
        foreach (var ch in clientName.ToLowerInvariant())
        {
            sb.Append(ch == 'ё' ? 'е' : char.IsLetterOrDigit(ch) ? ch : ' ');
        }

        var tokens = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // For ООО «Ромашка» the tokens are ооо and ромашка, which leaves ромашка; the Count > 1
        // guard always keeps one token, so ООО ИП yields ип rather than null.
        while (tokens.Count > 1 && LegalForms.Contains(tokens[0]))
        {
            tokens.RemoveAt(0);
        }

        while (tokens.Count > 1 && LegalForms.Contains(tokens[^1]))
        {
            tokens.RemoveAt(tokens.Count - 1);
        }

        return tokens.Count == 0 ? null : string.Join(' ', tokens);
    }

    public static bool Same(string? left, string? right)
    {
        var a = Normalize(left);
        var b = Normalize(right);
        // Two names that both normalise to null, such as blank or all-punctuation ones, are never
        // equal.
        return a is not null && string.Equals(a, b, StringComparison.Ordinal);
    }
}
