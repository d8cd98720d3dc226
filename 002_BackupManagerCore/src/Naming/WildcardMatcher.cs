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

        var nameIndex = 0;
        var patternIndex = 0;
        var starPatternIndex = -1;
        var starNameIndex = 0;

        while (nameIndex < name.Length)
        {
            if (patternIndex < pattern.Length && IsCharMatch(name[nameIndex], pattern[patternIndex]))
            {
                nameIndex++;
                patternIndex++;
            }
            else if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                starPatternIndex = patternIndex;
                starNameIndex = nameIndex;
                patternIndex++;
            }
            else if (starPatternIndex >= 0)
            {
                // This backtracks by letting the last star take one more name character and
                // retrying the pattern from just after it; for report.bak against *.bak the star
                // takes r, e, p, o, r, t before .bak lines up.
                patternIndex = starPatternIndex + 1;
                starNameIndex++;
                nameIndex = starNameIndex;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars can match nothing, so ab fits ab*, while any other leftover pattern
        // character means the name ran out too early.
        while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
        {
            patternIndex++;
        }

        return patternIndex == pattern.Length;
    }

    private static bool IsCharMatch(char nameChar, char patternChar)
    {
        return patternChar == '?' || char.ToUpperInvariant(nameChar) == char.ToUpperInvariant(patternChar);
    }
}
