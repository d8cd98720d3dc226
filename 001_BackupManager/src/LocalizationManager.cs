/*
 * Chooses the interface language at startup or on demand, always reduced to "fr" or "en".
 * Initialize takes the saved choice or the installed UI culture and applies it without saving it
 * again. SetLanguage swaps the merged string dictionary, points the core translators at Loc.T,
 * saves if asked, then raises LanguageChanged. It needs Application.Current to exist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BackupManager;

/// <summary>
/// Gestionnaire central de la langue de l'interface (FR / EN).
///
/// Mécanisme : les chaînes vivent dans deux <c>ResourceDictionary</c> XAML
/// (<c>Resources/Strings.fr.xaml</c>, <c>Resources/Strings.en.xaml</c>) portant
/// les mêmes clés. Changer la langue remplace le dictionnaire fusionné dans
/// <c>Application.Resources.MergedDictionaries</c>, ce qui met immédiatement à
/// jour toutes les chaînes de l'interface (clés statiques via <c>DynamicResource</c>,
/// clés dynamiques via <c>Loc.T</c>).
/// </summary>
public static class LocalizationManager
{
    /// <summary>Langue courante : <c>"fr"</c> ou <c>"en"</c>.</summary>
    public static string CurrentLanguage { get; private set; } = "fr";

    /// <summary>Déclenché après chaque changement de langue.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// The path is under the machine-wide common data folder, so one choice is shared by every user
    /// of the machine.
    /// </summary>
    private static readonly string SettingsFilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BackupManager", "language.txt");

    /// <summary>Charge la langue sauvegardée (sinon la langue du système), puis l'applique.</summary>
    public static void Initialize()
    {
        var code = LoadSavedLanguage() ?? DetectSystemLanguage();
        SetLanguage(code, persist: false);
    }

    /// <summary>Applique la langue demandée (<c>"fr"</c> ou <c>"en"</c>).</summary>
    public static void SetLanguage(string code, bool persist = true)
    {
        // The match is exact and case-sensitive, so "EN" or "de" both become "fr".
        code = code == "en" ? "en" : "fr";

        var dict = new ResourceDictionary
        {
            Source = new Uri($"Resources/Strings.{code}.xaml", UriKind.Relative)
        };

        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the first dictionary whose source path holds "Resources/Strings." is removed, and
        // the new one goes last in the list.
        var existing = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Resources/Strings."));
        if (existing != null)
            merged.Remove(existing);
        merged.Add(dict);

        CurrentLanguage = code;

        // Branche les chaînes dynamiques du Core (chaînes des modules + noms de jours).
        BackupManager.Core.Services.Localization.Translator = Loc.T;
        // The core passes a day index, so index 3 looks up the key "Day_3".
        BackupManager.Core.Services.Localization.DayShortTranslator = i => Loc.T($"Day_{i}");

        if (persist)
            SaveLanguage(code);

        // The sender is null because the class is static.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// A system language such as German falls back to "fr".
    /// </summary>
    private static string DetectSystemLanguage() =>
        CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "en" ? "en" : "fr";

    private static string? LoadSavedLanguage()
    {
        try
        {
            // Trim drops a trailing newline. A file that can't be read returns null, so the system
            // language is used instead.
            return File.Exists(SettingsFilePath) ? File.ReadAllText(SettingsFilePath).Trim() : null;
        }
        catch { return null; }
    }

    private static void SaveLanguage(string code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
            File.WriteAllText(SettingsFilePath, code);
        }
        catch { /* la préférence n'est pas critique */ }
    }
}
