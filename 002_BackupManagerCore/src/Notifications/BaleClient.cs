/*
 * Sends notifications through a messaging bot's HTTP API. SendAsync (all configured chats) and
 * SendToChatsAsync (a caller-given list) both pass text to SendToChatAsync, while SendPhotoAsync
 * uploads a PNG as multipart form data. Every instance uses one static HttpClient with a 30-second
 * timeout, and each public method returns without sending when the settings are disabled. Text
 * sends stop at the first failing chat because of the status check, whereas photo sends record
 * failures per chat and keep going.
 */
using System.Net.Http.Json;
using BackupManager.Core.Models;

namespace BackupManager.Core.Notifications
{
    public class BaleClient : IBotNotifier
    {
        private readonly BaleSettings _settings;
        private readonly HttpClient _http;

        // Shared: creating a new HttpClient per send can exhaust sockets.
        private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

        public BaleClient(BaleSettings settings)
        {
            _settings = settings;
            // All instances share SharedHttp; this field only refers to it.
            _http = SharedHttp;
        }

        public async Task SendAsync(string message)
        {
            if (!_settings.Enabled) return;
            // Chats are sent to one at a time in order; an exception for one chat ends the loop,
            // so later chats are skipped.
            foreach (var chatId in _settings.ChatIds)
                await SendToChatAsync(chatId, message);
        }

        /// <summary>
        /// Sends a PNG image to every configured chat (sendPhoto). Returns the
        /// chats that failed so the caller can record a per-target outcome.
        /// </summary>
        public async Task<List<string>> SendPhotoAsync(byte[] png, string? caption = null)
        {
            var failed = new List<string>();
            if (!_settings.Enabled) return failed;
            foreach (var chatId in _settings.ChatIds)
            {
                try
                {
                    using var form = new MultipartFormDataContent();
                    form.Add(new StringContent(chatId), "chat_id");
                    if (!string.IsNullOrWhiteSpace(caption))
                        form.Add(new StringContent(caption), "caption");
                    var photo = new ByteArrayContent(png);
                    photo.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                    form.Add(photo, "photo", "report.png");
                    var url = $"https://tapi.bale.ai/bot{_settings.BotToken}/sendPhoto";
                    using var response = await _http.PostAsync(url, form);
                    if (!response.IsSuccessStatusCode)
                        failed.Add(chatId);
                }
                catch { failed.Add(chatId); }
            }
            return failed;
        }

        public async Task SendToChatsAsync(IEnumerable<string> chatIds, string message)
        {
            if (!_settings.Enabled) return;
            foreach (var chatId in chatIds)
                await SendToChatAsync(chatId, message);
        }

        private async Task SendToChatAsync(string chatId, string message)
        {
            var url = $"https://tapi.bale.ai/bot{_settings.BotToken}/sendMessage";
            // Serialized as JSON with these snake_case names; parse_mode asks the API to read the
            // text as Markdown.
            var payload = new { chat_id = chatId, text = message, parse_mode = "Markdown" };
            using var response = await _http.PostAsJsonAsync(url, payload);
            // Throws on a non-success status, and the exception reaches the caller of SendAsync or
            // SendToChatsAsync.
            response.EnsureSuccessStatusCode();
        }
    }
}
