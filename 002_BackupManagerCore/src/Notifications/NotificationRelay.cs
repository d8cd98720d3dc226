/*
 * Forwards text and image notifications to the panel API, identified by the activated license key
 * and the machine's hardware id. Both public methods clean the text with PlainText and then go
 * through SendAsync, which checks for a license key before every call.
 */
using BackupManager.Core.Licensing;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Notifications;

/// <summary>
/// Sends every notification through the panel API using the activated license key.
/// Without an activated license nothing is sent and an empty result is returned.
/// </summary>
public class NotificationRelay
{
    private readonly PanelApiClient _panelApiClient;
    private readonly LicenseService _licenseService;

    public NotificationRelay(PanelApiClient panelApiClient, LicenseService licenseService)
    {
        _panelApiClient = panelApiClient;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Only the main text is cleaned; emailText is passed to the panel unchanged.
    /// </summary>
    public Task<NotificationRelayResult> SendTextAsync(
        string text, IReadOnlyList<string> chatIds, bool includeAdmins,
        IReadOnlyList<string>? emailTo = null, IReadOnlyList<string>? telegramChatIds = null,
        string? emailText = null, string category = "general")
        => SendAsync("text", PlainText(text), null, chatIds, includeAdmins, emailTo, telegramChatIds, emailText, category);

    public Task<NotificationRelayResult> SendImageAsync(
        byte[] png, string caption, IReadOnlyList<string> chatIds, bool includeAdmins,
        IReadOnlyList<string>? emailTo = null, IReadOnlyList<string>? telegramChatIds = null,
        string? emailText = null, string category = "general")
        => SendAsync("image", PlainText(caption), png, chatIds, includeAdmins, emailTo, telegramChatIds, emailText, category);

    /// <summary>
    /// kind tells the panel whether a PNG accompanies the text; SendTextAsync passes null for png.
    /// </summary>
    private async Task<NotificationRelayResult> SendAsync(
        string kind, string text, byte[]? png, IReadOnlyList<string> chatIds, bool includeAdmins,
        IReadOnlyList<string>? emailTo = null, IReadOnlyList<string>? telegramChatIds = null,
        string? emailText = null, string category = "general")
    {
        // The license status is read on every send, so activating or removing a license takes
        // effect without creating a new relay.
        var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            BackupManager.Core.Logging.AppLogger.Warning("Notification relay skipped: license is not activated");
            // Returns instead of throwing, and NotifyAsync is never called.
            return new NotificationRelayResult();
        }

        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // synchronization context.
        return await _panelApiClient.NotifyAsync(licenseKey, _licenseService.CurrentHardwareId, kind, text, png, chatIds, includeAdmins,
            emailTo, telegramChatIds, emailText, category).ConfigureAwait(false);
    }

    /// <summary>
    /// Strips backslash escapes in front of <c>_ * ` [</c> and removes triple-backtick fences,
    /// so the relayed text arrives as plain text.
    /// </summary>
    internal static string PlainText(string value)
    {
        // Null or empty input yields "", never null.
        if (string.IsNullOrEmpty(value)) return "";

        // The four escapes are undone first, then every triple backtick is removed. For example,
        // "\\_a\\_" becomes "_a_", and "```\nlog\n```" becomes "\nlog\n". Single and double
        // backticks are kept.
        var plain = value
            .Replace("\\_", "_").Replace("\\*", "*").Replace("\\`", "`").Replace("\\[", "[")
            .Replace("```", ""); // triple-fenced code block wrapper (LogExcerptBlock) is literal backticks too

        return plain;
    }
}
