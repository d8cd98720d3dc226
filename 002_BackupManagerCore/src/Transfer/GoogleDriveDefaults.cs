/*
 * Compile-time constants for the Google Drive OAuth desktop client; C# inlines const values into
 * the code that uses them.
 */
namespace BackupManager.Core.Transfer;

/// <summary>
/// Built-in Google OAuth 2.0 desktop-app client credentials. Empty in source.
/// </summary>
public static class GoogleDriveDefaults
{
    public const string ClientId = "";
    public const string ClientSecret = "";
}
