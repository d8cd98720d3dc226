/*
 * Matches names case-insensitively against * and ? patterns in a single pass that remembers only
 * the latest star and backtracks to it on a mismatch; MatchesAny stops at the first pattern that
 * fits and returns false for an empty list.
 */
namespace BackupManager.Core.Naming;

/// <summary>Сопоставление имени с шаблонами wildcard в стиле 1С: «*» (любая последовательность) и «?» (один символ).</summary>
public static class WildcardMatcher
{
    /// <summary>true, если <paramref name="name"/> подходит хотя бы под один из шаблонов.</summary>
    public static bool MatchesAny(string name, IReadOnlyList<string> patterns)
    {
        foreach (var pattern in patterns)
        {
            if (IsMatch(name, pattern))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>true, если <paramref name="name"/> подходит под шаблон <paramref name="pattern"/> (регистронезависимо).</summary>
    public static bool IsMatch(string name, string pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return false;
        }

        // Because of this shortcut, *.* also matches names that have no dot, such as README.
        if (pattern == "*" || pattern == "*.*")
        {
            return true;
        }

        var ni = 0;
        var pi = 0;
        var star = -1;
        var starNi = 0;

        while (ni < name.Length)
        {
            if (pi < pattern.Length && IsCharMatch(name[ni], pattern[pi]))
            {
                ni++;
                pi++;
            }
            else if (pi < pattern.Length && pattern[pi] == '*')
            {
                star = pi;
                starNi = ni;
                pi++;
            }
            else if (star >= 0)
            {
                // This backtracks by letting the last star take one more name character and
                // retrying the pattern from just after it; for report.bak against *.bak the star
                // takes r, e, p, o, r, t before .bak lines up.
                pi = star + 1;
                starNi++;
                ni = starNi;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars can match nothing, so ab fits ab*, while any other leftover pattern
        // character means the name ran out too early.
        while (pi < pattern.Length && pattern[pi] == '*')
        {
            pi++;
        }

        return pi == pattern.Length;
    }

    private static bool IsCharMatch(char nameChar, char patternChar)
    {
        return patternChar == '?' || char.ToUpperInvariant(nameChar) == char.ToUpperInvariant(patternChar);
    }
}
