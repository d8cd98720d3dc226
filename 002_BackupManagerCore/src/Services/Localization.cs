/*
 * Supplies replaceable translation hooks. By default, keys come back unchanged and days use
 * English short names.
 */
namespace BackupManager.Core.Services;

public static class Localization
{
    public static Func<string, string> Translator { get; set; } = key => key;

    // English short day names in (int)DayOfWeek order (Sun..Sat).
    private static readonly string[] DefaultEnglishDayShorts = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    // dayOfWeek is (int)DayOfWeek: 0=Sunday .. 6=Saturday.
    public static Func<int, string> DayShortTranslator { get; set; } = DefaultDayShort;

    public static string T(string key) => Translator(key);

    public static string DayShort(int dayOfWeek) => DayShortTranslator(dayOfWeek);

    /// <summary>
    /// The index follows DayOfWeek, so 1 gives "Mon"; values outside 0..6 throw
    /// IndexOutOfRangeException.
    /// </summary>
    private static string DefaultDayShort(int dayOfWeek) => DefaultEnglishDayShorts[dayOfWeek];
}
