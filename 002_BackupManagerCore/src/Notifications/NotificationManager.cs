/*
 * Turns backup, upload, VM-stage and update-required events into notifications and delivers them.
 * Each public method reloads settings and bot config on every call, resolves the center identity
 * and applies the success/failure filters. It then hands text, image and caption builders to
 * SendAsync. SendAsync builds the text once and sends through the relay, where Bale chats, email
 * and Telegram recipients share one request. It then calls the webhook, logs an error only if
 * every channel failed, and writes one log row per channel. The only mutable state is the purge
 * timestamp, so the hourly purge limit holds per instance.
 */
using BackupManager.Core.Config;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Notifications;

/// <summary>
/// Dependencies are injected. The log store is optional; without it nothing is purged or recorded,
/// and every log call becomes a no-op.
/// </summary>
public class NotificationManager
{
    private readonly SettingsStore _settingsStore;
    private readonly NotificationConfigService _configService;
    private readonly NotificationRelay _relay;
    private readonly WebhookNotifier _webhookNotifier;
    private readonly NotificationLogStore? _logStore;
    /// <summary>
    /// Starting at MinValue means the first call to MaybePurgeOldLogs purges immediately.
    /// </summary>
    private DateTime _lastPurgeUtc = DateTime.MinValue;

    public NotificationManager(SettingsStore settingsStore, NotificationConfigService configService, NotificationRelay relay, WebhookNotifier webhookNotifier, NotificationLogStore? logStore = null)
    {
        _settingsStore = settingsStore;
        _configService = configService;
        _relay = relay;
        _webhookNotifier = webhookNotifier;
        _logStore = logStore;
    }

    /// <summary>Purge old log rows at most once per hour.</summary>
    private void MaybePurgeOldLogs()
    {
        if (_logStore is null) return;
        if (DateTime.UtcNow - _lastPurgeUtc < TimeSpan.FromHours(1)) return;
        // The timestamp is set before purging, so a purge that throws is not retried until the
        // hour has passed again.
        _lastPurgeUtc = DateTime.UtcNow;
        try { _logStore.PurgeOld(); } catch { /* best-effort */ }
    }

    public async Task SendBackupResultAsync(BackupResult result)
    {
        // Settings and config are loaded per call, so values saved between notifications take
        // effect on the next one.
        var appSettings = _settingsStore.Load();
        var settings = appSettings.Notifications;
        var config = _configService.Load();
        var (centerCode, centerName) = ResolveCenter(appSettings, config);
        // The filters run after loading. For example, a failed backup with SendFailed false
        // returns here without sending or writing any log row.
        if (result.Success && !settings.SendSuccess) return;
        if (!result.Success && !settings.SendFailed) return;
        // Builders are passed as delegates, so the image and caption are only rendered when the
        // image path is actually taken.
        await SendAsync(settings, config, () => ReportBuilder.BackupReport(result, settings.Templates, centerCode, centerName), () => ReportBuilder.BackupImage(result, centerCode, centerName), () => BuildCaption(false, result.Success, result.DatabaseName, centerCode, centerName), result.Success, "Backup notification", result.DatabaseName, centerCode, centerName, category: "backup");
    }

    public async Task SendUploadResultAsync(BackupResult result)
    {
        // A job that never attempted an upload produces no upload notification, whatever the
        // filters say.
        if (!result.UploadAttempted) return;
        var appSettings = _settingsStore.Load();
        var settings = appSettings.Notifications;
        var config = _configService.Load();
        var (centerCode, centerName) = ResolveCenter(appSettings, config);
        // Filtering uses UploadSuccess rather than the backup's own Success flag.
        if (result.UploadSuccess && !settings.SendSuccess) return;
        if (!result.UploadSuccess && !settings.SendFailed) return;
        await SendAsync(settings, config, () => ReportBuilder.UploadReport(result, settings.Templates, centerCode, centerName), () => ReportBuilder.UploadImage(result, centerCode, centerName), () => BuildCaption(true, result.UploadSuccess, result.DatabaseName, centerCode, centerName), result.UploadSuccess, "Upload notification", result.DatabaseName, centerCode, centerName, category: "upload");
    }

    public async Task SendVmStageAsync(BackupResult result)
    {
        var appSettings = _settingsStore.Load();
        var settings = appSettings.Notifications;
        var config = _configService.Load();
        var (centerCode, centerName) = ResolveCenter(appSettings, config);
        // Stage notices skip the SendSuccess/SendFailed filters. Because the image builder returns
        // null, an image-mode setting logs a warning and falls back to text.
        await SendAsync(settings, config, () => ReportBuilder.VmStageReport(result, centerCode, centerName), () => null, () => (result.Success ? "✅" : "❌") + " " + result.StageTitle + " — " + result.DatabaseName, result.Success, "VM stage notification", result.DatabaseName, centerCode, centerName, category: "stage"); // stages are text-only
    }

    /// <summary>
    /// Backups were refused because an update is required. <paramref name="block"/> carries the
    /// installed and required versions, the support page and the download page;
    /// <paramref name="skippedJobNames"/> lists the jobs that were skipped.
    /// </summary>
    public async Task SendUpdateRequiredAsync(UpdateBlockInfo block, IReadOnlyList<string> skippedJobNames)
    {
        // Unlike SendAsync, this path never renders an image, never purges and writes no log-store
        // rows. Any exception is logged instead of reaching the caller.
        try
        {
            var appSettings = _settingsStore.Load();
            var settings = appSettings.Notifications;
            var config = _configService.Load();
            var (centerCode, centerName) = ResolveCenter(appSettings, config);
            var text = BuildUpdateRequiredMessage(block, skippedJobNames, centerCode, centerName);

            var (baleAttempted, baleDelivered) = await SendBaleTextAsync(settings, config, text, userAllowed: true, logLabel: "Update-required notification");
            // isSuccess is false because the message reports refused backups. databaseName is null
            // because no single job is concerned.
            var extraResults = await SendExtraChannelsAsync(settings, userAllowed: true, text, isSuccess: false, databaseName: null, centerCode, centerName);
            // Email and Telegram outcomes are not returned by SendBaleTextAsync, so they pass as
            // null. Only Bale and the webhook decide whether everything failed.
            FailLoudlyIfAllChannelsFailed("Update-required notification", baleAttempted, baleDelivered, null, null, extraResults);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to send update-required notification", ex);
        }
    }

    /// <summary>
    /// The "can't back up" message: center, versions, skipped jobs, the support page and, when it
    /// differs from the support page, the download page. Every supplied value is Markdown-escaped.
    /// </summary>
    private static string BuildUpdateRequiredMessage(UpdateBlockInfo block, IReadOnlyList<string> skippedJobNames, string centerCode, string centerName)
    {
        // The empty entry becomes a blank line under the title once the list is joined with
        // newlines.
        var line = new List<string> { Loc.T("notif.update_title"), "" };
        // The center line appears only if a part is non-blank. For example, name "North" with a
        // blank code gives just "North", with no dangling separator.
        if (!string.IsNullOrWhiteSpace(centerName) || !string.IsNullOrWhiteSpace(centerCode))
            line.Add(Loc.T("notif.center") + MarkdownSafe(string.Join(" - ", new[] { centerName, centerCode }.Where(x => !string.IsNullOrWhiteSpace(x)))));
        line.Add(Loc.F("update.installed_version", MarkdownSafe(block.InstalledVersion)));
        line.Add(Loc.F("update.required_version", MarkdownSafe(block.RequiredVersion)));
        if (skippedJobNames.Count > 0)
        {
            // At most five names, then "…and N more".
            var shown = skippedJobNames.Take(5).Select(MarkdownSafe).ToList();
            var listText = string.Join(Loc.T("notif.list_separator"), shown);
            // For example, eight skipped jobs show the first five names, and 3 is passed to the
            // and_more format.
            if (skippedJobNames.Count > shown.Count) listText += Loc.F("notif.and_more", skippedJobNames.Count - shown.Count);
            line.Add(Loc.F("notif.skipped_backups", listText));
        }
        line.Add("");
        line.Add(Loc.T("notif.no_backup_reason"));
        line.Add(Loc.T("notif.contact_support"));
        // The support URL is always added. An empty value yields an empty line, since MarkdownSafe
        // returns "" for null or empty input.
        line.Add(MarkdownSafe(block.SupportUrl));
        // The download page is added only if it is set and differs from the support URL ignoring
        // case, so a shared address is printed once.
        if (!string.IsNullOrWhiteSpace(block.DownloadUrl) && !string.Equals(block.DownloadUrl, block.SupportUrl, StringComparison.OrdinalIgnoreCase))
        {
            line.Add("");
            line.Add(Loc.T("notif.download_new"));
            line.Add(MarkdownSafe(block.DownloadUrl));
        }
        return string.Join("\n", line);
    }

    private static string BuildCaption(bool isUpload, bool success, string databaseName, string centerCode, string centerName)
    {
        // The localization key is picked from the two flags, giving four possible caption titles.
        var title = isUpload
            ? (success ? "notif.caption_upload_ok" : "notif.caption_upload_failed")
            : (success ? "notif.caption_backup_ok" : "notif.caption_backup_failed");
        var lines = new List<string> { Loc.T(title) };
        // Blank parts are dropped before joining, so a missing code or name leaves no stray " - ".
        var center = string.Join(" - ", new[] { centerName, centerCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (center.Length > 0) lines.Add(Loc.T("notif.center") + center);
        if (!string.IsNullOrWhiteSpace(databaseName)) lines.Add(databaseName);
        var caption = string.Join("\n", lines);
        // Captions longer than 1000 characters are cut. For example, a 1200-character caption
        // keeps its first 1000.
        return caption.Length <= 1000 ? caption : caption.Substring(0, 1000);
    }

    /// <summary>
    /// The center code and name prefer the values from <see cref="NotificationBotConfig"/> over the
    /// local settings; an empty value falls back per-field to the local settings.
    /// </summary>
    internal static (string CenterCode, string? CenterName) ResolveCenter(AppSettings appSettings, NotificationBotConfig? config)
    {
        // Each field falls back separately. For example, a blank config code with config name "X"
        // yields the local code and "X". The ! is only reached when config is non-null, because
        // IsNullOrWhiteSpace(null) is true.
        var code = string.IsNullOrWhiteSpace(config?.CenterCode) ? appSettings.CenterCode : config!.CenterCode;
        var name = string.IsNullOrWhiteSpace(config?.CenterName) ? appSettings.CenterName : config!.CenterName;
        return (code, name);
    }

    /// <summary>
    /// Sanitizes and deduplicates the manually-entered Bale recipient list. When Bale is disabled there
    /// is nothing to send to.
    /// </summary>
    internal static List<string> ComputeUserChats(NotificationSettings settings)
    {
        // Disabled Bale gives an empty list, yet callers still pass it to the relay, so email and
        // Telegram recipients can still be served.
        if (!settings.Bale.Enabled) return new List<string>();
        // Trimming happens before the ordinal Distinct, so " 12 " and "12" collapse into one
        // entry.
        return settings.Bale.ChatIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Shared warning for when the notification bot is not configured or not usable yet.</summary>
    private static void LogBotUnavailable() =>
        AppLogger.Warning("Notification bot is not available (not enabled on the server yet); skipping notification");

    /// <summary>Escapes the characters Markdown would otherwise interpret.</summary>
    private static string MarkdownSafe(string? value) =>
        string.IsNullOrEmpty(value)
            ? ""
            : value.Replace("_", "\\_").Replace("*", "\\*").Replace("`", "\\`").Replace("[", "\\[").Replace("]", "\\]");

    private async Task SendAsync(NotificationSettings settings, NotificationBotConfig? config, Func<string> buildText, Func<byte[]?> buildImage, Func<string> buildCaption, bool isSuccess, string logLabel, string? databaseName, string centerCode, string centerName, string category = "general")
    {
        try
        {
            var text = buildText();          // built once and reused by every channel
            // Wrapping the finished string lets SendBaleReportAsync call the builder several times
            // without rebuilding the report.
            Func<string> textBuilder = () => text;
            // Purging runs before delivery and only on the SendAsync path, at most once per hour.
            MaybePurgeOldLogs();
            var userAllowed = true;
            var (baleAttempted, baleDelivered, relayEmailSent, relayTgSent) = await SendBaleReportAsync(settings, config, textBuilder, buildImage, buildCaption, userAllowed, logLabel, category);

            // The webhook runs after the relay regardless of the relay outcome, so a relay failure
            // doesn't suppress it.
            var extraResults = await SendExtraChannelsAsync(settings, userAllowed, text, isSuccess, databaseName, centerCode, centerName);

            FailLoudlyIfAllChannelsFailed(logLabel, baleAttempted, baleDelivered, relayEmailSent, relayTgSent, extraResults);
            // A Bale row is written even when Bale was not attempted, marked Attempted false. Each
            // extra channel's row uses its error as Detail when one exists.
            _logStore?.Add(new NotificationLogItem { Category = category, Channel = "bale", Success = baleDelivered, Attempted = baleAttempted, Target = databaseName ?? "", Detail = logLabel });
            foreach (var r in extraResults)
                _logStore?.Add(new NotificationLogItem { Category = category, Channel = r.Channel.ToLowerInvariant(), Success = r.Success, Attempted = true, Target = databaseName ?? "", Detail = r.Error ?? logLabel });
        }
        catch (Exception ex)
        {
            // Exceptions from building, sending or logging all end here, so a failed notification
            // never propagates to the caller.
            AppLogger.Error($"Failed to send {logLabel}", ex);
        }
    }

    /// <summary>
    /// Returns whether Bale was attempted and delivered, plus the relay's email and Telegram flags.
    /// Null flags mean no relay result was available.
    /// </summary>
    private async Task<(bool baleAttempted, bool baleDelivered, bool? emailSent, bool? telegramSent)> SendBaleReportAsync(NotificationSettings settings, NotificationBotConfig? config, Func<string> buildText, Func<byte[]?> buildImage, Func<string> buildCaption, bool userAllowed, string logLabel, string category = "general")
    {
        // With no usable config, the relay is still tried with every recipient and its errors are
        // ignored. The result reports nothing attempted, so this path alone can't trigger the
        // all-failed error.
        if (config is null || !config.IsUsable)
        {
            LogBotUnavailable();
            // Best-effort attempt through the relay anyway, so email/telegram recipients aren't silently dropped.
            try { await _relay.SendTextAsync(buildText(), ComputeUserChats(settings), true, EmailTo(settings), TelegramChats(settings), category: category); } catch { }
            return (false, false, null, null);
        }
        var userChats = ComputeUserChats(settings);
        NotificationRelayResult outcome;

        if (settings.SendAsImage)
        {
            var png = buildImage();
            // Images over 3 MiB (3,145,728 bytes) are discarded, and the text path below is used
            // instead.
            if (png is not null && png.Length > 3 * 1024 * 1024)
            {
                AppLogger.Warning($"{logLabel}: rendered PNG is {png.Length} bytes; falling back to text");
                png = null;
            }

            if (png is not null)
            {
                // The caption goes with the image, and the full text report is passed along too,
                // together with the email and Telegram recipients.
                var outcomeImg = await _relay.SendImageAsync(png, buildCaption(), userChats, true, EmailTo(settings), TelegramChats(settings), text: buildText(), category: category);
                if (outcomeImg.Reached)
                {
                    if (outcomeImg.Sent > 0)
                    {
                        // Full success requires that at least one chat received the image and no
                        // chat failed.
                        if (outcomeImg.FailedChatIds.Count == 0)
                        {
                            AppLogger.Info($"{logLabel} (image) sent successfully");
                            return (true, true, outcomeImg.EmailSent, outcomeImg.TelegramSent);
                        }
                        // Some chats got the image but others didn't — send them the plain-text report instead.
                        AppLogger.Warning($"{logLabel}: sending the image failed for {outcomeImg.FailedChatIds.Count} chat(s); falling back to text");
                        // Only the failed Bale chats; email/telegram already have their own result.
                        await _relay.SendTextAsync(buildText(), outcomeImg.FailedChatIds, userAllowed: false, emailTo: null, telegramChats: null, category: "general");
                        // Partial image delivery counts as delivered. The outcome of the text
                        // resend to the failed chats is not checked.
                        return (true, true, outcomeImg.EmailSent, outcomeImg.TelegramSent);
                    }

                    // The server was reached and refused the request — a text fallback would be refused too.
                    var ls = outcomeImg.StatusCode;
                    // Both 403/404 and any other reached-but-zero-sent response return without a
                    // text retry. Only an unreached server falls through to text.
                    if (ls == 403 || ls == 404)
                    {
                        AppLogger.Warning($"{logLabel}: the server refused the notification (HTTP {outcomeImg.StatusCode})");
                        return (true, false, outcomeImg.EmailSent, outcomeImg.TelegramSent);
                    }

                    AppLogger.Warning($"{logLabel}: image could not be delivered to Bale chats (sent=0); not resending email/telegram");
                    return (true, false, outcomeImg.EmailSent, outcomeImg.TelegramSent);
                }
                // Server not reached — retry once in text mode before giving up.
                AppLogger.Warning(logLabel + ": image could not be delivered; falling back to text");
            }
            else
            {
                AppLogger.Warning(logLabel + ": image could not be created; falling back to text");
            }
        }

        // This point is reached when image mode is off, the image was null or oversized, or the
        // server was not reached. The text goes to all recipients, including email and Telegram.
        outcome = await _relay.SendTextAsync(buildText(), userChats, true, EmailTo(settings), TelegramChats(settings), category);
        // Bale counts as delivered only if the server was reached and at least one chat got the
        // message. The email and Telegram flags pass through either way.
        if (outcome.Reached && outcome.Sent > 0)
        {
            AppLogger.Info(logLabel + " sent successfully");
            return (true, true, outcome.EmailSent, outcome.TelegramSent);
        }
        AppLogger.Warning(logLabel + " could not be delivered via the server");
        return (true, false, outcome.EmailSent, outcome.TelegramSent);
    }

    /// <summary>
    /// Text-only counterpart of SendBaleReportAsync, used by the update-required notice. It uses
    /// the relay's default category and discards the email and Telegram flags.
    /// </summary>
    private async Task<(bool baleAttempted, bool baleDelivered)> SendBaleTextAsync(NotificationSettings settings, NotificationBotConfig? config, string text, bool userAllowed, string logLabel)
    {
        if (config is null || !config.IsUsable)
        {
            LogBotUnavailable();
            // Best-effort attempt through the relay anyway, so email/telegram recipients aren't silently dropped.
            try { await _relay.SendTextAsync(text, ComputeUserChats(settings), true, EmailTo(settings), TelegramChats(settings)); } catch { }
            return (false, false);
        }
        var userChats = ComputeUserChats(settings);
        var outcome = await _relay.SendTextAsync(text, userChats, true, EmailTo(settings), TelegramChats(settings));
        if (outcome.Reached && outcome.Sent > 0)
        {
            AppLogger.Info(logLabel + " sent successfully");
            return (true, true);
        }
        AppLogger.Warning(logLabel + " could not be delivered via the server");
        return (true, false);
    }

    /// <summary>
    /// Sends the notification through every enabled extra channel (currently the webhook), regardless
    /// of the Bale outcome, and logs each channel's result.
    /// </summary>
    private async Task<List<NotificationChannelResult>> SendExtraChannelsAsync(NotificationSettings settings, bool userAllowed, string text, bool isSuccess, string? databaseName, string centerCode, string centerName)
    {
        // This builds the same center label as the captions, handed to the webhook as one string.
        var center = string.Join(" - ", new[] { centerName, centerCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var tasks = new List<Task<NotificationChannelResult>>();
        // The webhook gets the same text already sent through the relay. A disabled webhook
        // returns an empty list, so no extra channel is counted.
        if (settings.Webhook.Enabled) tasks.Add(_webhookNotifier.SendAsync(text, isSuccess, databaseName, center, settings.Webhook));
        if (tasks.Count == 0) return new List<NotificationChannelResult>();

        // Channel tasks run concurrently. If one throws, WhenAll throws, and the caller's try
        // block logs it instead of per-channel results being returned.
        var results = await Task.WhenAll(tasks);
        foreach (var outcome in results)
        {
            if (outcome.Success) AppLogger.Info($"{outcome.Channel} notification sent");
            else AppLogger.Warning($"{outcome.Channel} notification failed: {outcome.Error}");
        }
        return results.ToList();
    }


    /// <summary>
    /// The configured email recipients, trimmed and de-duplicated; null when email is disabled or no
    /// recipient is set.
    /// </summary>
    private static IReadOnlyList<string>? EmailTo(NotificationSettings settings)
    {
        // When email is disabled, the log tells apart "recipients configured but off" and "nothing
        // configured". Null tells the relay to send no email.
        if (!settings.Email.Enabled)
        {
            var configured = settings.Email.ToAddresses.Count(x => !string.IsNullOrWhiteSpace(x));
            if (configured > 0) AppLogger.Warning($"EmailTo: Email.Enabled is false but {configured} recipient(s) are configured — email will NOT be sent. Turn on the email toggle in Settings and Save.");
            else AppLogger.Warning("EmailTo: Email.Enabled is false — skipping email channel");
            return null;
        }
        var list = settings.Email.ToAddresses
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct().ToList();
        AppLogger.Info($"EmailTo: enabled, {list.Count} recipient(s): {string.Join(", ", list)}");
        // An enabled toggle with no usable address returns null, the same as disabled.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// The configured Telegram chat ids, trimmed and de-duplicated; null when Telegram is disabled.
    /// </summary>
    private static IReadOnlyList<string>? TelegramChats(NotificationSettings settings)
    {
        if (!settings.Telegram.Enabled) return null;
        // Unlike EmailTo, an enabled setting with no chat ids returns an empty list rather than
        // null, and nothing is logged here.
        return settings.Telegram.ChatIds
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct().ToList();
    }

    /// <summary>
    /// Logs an error only when every channel that was part of this notification failed — not when at
    /// least one got through, and not when no channel was attempted at all.
    /// </summary>
    private static void FailLoudlyIfAllChannelsFailed(string logLabel, bool baleAttempted, bool baleDelivered, bool? emailSent, bool? telegramSent, IReadOnlyList<NotificationChannelResult> extras)
    {
        // Null email and Telegram flags mean those channels were not part of this send. For
        // example, Bale undelivered, email false and a failed webhook give attempted true and
        // delivered false, so the error is logged.
        var anyAttempted = baleAttempted || emailSent.HasValue || telegramSent.HasValue || extras.Count > 0;
        var anyDelivered = baleDelivered || (emailSent ?? false) || (telegramSent ?? false) || extras.Any(x => x.Success);
        if (!anyAttempted || anyDelivered) return;

        // The summary lists every extra channel with its error text. Without extras, it says none
        // were enabled.
        var extrasSummary = extras.Count > 0 ? string.Join("; ", extras.Select(x => x.Success ? $"{x.Channel}=sent" : $"{x.Channel} failed ({x.Error})")) : "no extra channel enabled";
        AppLogger.Error($"NOTIFICATION FAILED for all channels ({logLabel}); " +
                        $"Bale={(baleAttempted ? (baleDelivered ? "delivered" : "not delivered") : "off/unavailable")}; " +
                        extrasSummary, null);
    }
}
