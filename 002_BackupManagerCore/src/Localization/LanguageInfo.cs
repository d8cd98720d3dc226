/*
 * Immutable description of one UI language, read from a language file's metadata or defaulted from
 * its code.
 */
namespace BackupManager.Core.Localization;

/// <summary>Describes one available UI language, as discovered from those "Languages" files.</summary>
public sealed record LanguageInfo(
    /// <summary>Short code used as the file base name (e.g. "en", "fa").</summary>
    string Code,
    /// <summary>
    /// Name shown to the user in the switcher, in that language's own script (e.g. "فارسی").
    /// </summary>
    string NativeName,
    /// <summary>True when the language is written right-to-left.</summary>
    bool IsRtl,
    /// <summary>
    /// Culture used for number/date/currency formatting, e.g. "fa-IR" or "en-US".
    /// </summary>
    string CultureName)
{
    /// <summary>
    /// Lets list controls such as the language switcher show the native name directly.
    /// </summary>
    public override string ToString() => NativeName;
}
