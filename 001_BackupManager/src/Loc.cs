/*
 * Looks up a string resource by key, returning the key itself when none exists.
 */
namespace BackupManager;

/// <summary>Raccourci de lecture de la langue courante, réutilisé dans le code-behind.</summary>
public static class Loc
{
    public static string T(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
