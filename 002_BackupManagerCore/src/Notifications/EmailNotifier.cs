/*
 * Sends a plain-text notification over SMTP and reports the outcome as a NotificationChannelResult
 * tagged "Email" instead of throwing. SendAsync checks the settings, builds the recipient list and
 * the message, and sends it within a 15-second limit. BuildSubject derives the subject from the
 * first non-empty line of the text.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using BackupManager.Core.Models;

namespace BackupManager.Core.Notifications;

public class EmailNotifier
{
    /// <summary>
    /// Used twice: as the SmtpClient timeout and as the cancellation deadline for the async send.
    /// </summary>
    private const int TimeoutMilliseconds = 15000;

    public async Task<NotificationChannelResult> SendAsync(string text, EmailSettings settings)
    {
        try
        {
            if (!settings.Enabled)
                return new NotificationChannelResult("Email", false, "Disabled");
            if (string.IsNullOrWhiteSpace(settings.SmtpHost))
                return new NotificationChannelResult("Email", false, "SMTP host is empty");

            // Blank entries are dropped, and the rest are trimmed and de-duplicated ignoring case,
            // so " A@x " and "a@x" produce one recipient.
            var recipients = settings.ToAddresses
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (recipients.Count == 0)
                return new NotificationChannelResult("Email", false, "No recipient address");

            using var message = new MailMessage
            {
                From = new MailAddress(settings.FromAddress),
                Subject = BuildSubject(text),
                Body = text ?? "",
                SubjectEncoding = Encoding.UTF8,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = false
            };
            foreach (var recipient in recipients)
                message.To.Add(recipient);

            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                EnableSsl = settings.UseSsl,
                Timeout = TimeoutMilliseconds,
                UseDefaultCredentials = false,
            };

            // Credentials are set only when a username is given; because default credentials are
            // turned off, the send is otherwise unauthenticated.
            if (!string.IsNullOrWhiteSpace(settings.Username))
                client.Credentials = new NetworkCredential(settings.Username, settings.Password);

            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(TimeoutMilliseconds));
            await client.SendMailAsync(message, cts.Token);
            return new NotificationChannelResult("Email", true);
        }
        catch (Exception ex)
        {
            // Any failure, such as a malformed From address or the timeout cancellation, becomes a
            // failed result that carries the exception message.
            return new NotificationChannelResult("Email", false, ex.Message);
        }
    }

    private static string BuildSubject(string text)
    {
        // Splitting with trimming and empty-entry removal picks the first line that has content;
        // text made only of whitespace lines falls back to the default subject.
        var singleLine = string.IsNullOrEmpty(text)
            ? "ZenvoMex Notification"
            : text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault() ?? "ZenvoMex Notification";
        // A first line longer than 70 characters is cut to 70 and gets an ellipsis, so an
        // 85-character line becomes 71 characters.
        return singleLine.Length <= 70 ? singleLine : singleLine[..70] + "…";
    }
}
