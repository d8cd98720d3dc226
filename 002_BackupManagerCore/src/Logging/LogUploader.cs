/*
 * Collects log events from any thread into a bounded channel. A single background loop moves them
 * into an in-memory pending list, posts the oldest 100 or fewer as JSON, and removes them only
 * after the server accepts or rejects them. A failed send keeps the batch at the head, saves the
 * whole list to a JSON-lines file and waits with jittered exponential backoff or the server's
 * Retry-After. A per-minute, per-hour and spacing limiter gates every post. Flush and the loop
 * share a semaphore so only one of them sends and trims the list's head at a time, and the next
 * constructor reads back and deletes the saved file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Logging;

/// <summary>
/// ارسال‌کنندهٔ لاگ به سرور (/api/client/logs):
/// - صف داخل-حافظه؛ حداکثر 2000 لاگ انتظار.
/// - بچِ حداکثر 100 تایی با هِدِر X-Hardware-Id.
/// - بکاف: تأخیر نمایی تا 5 دقیقه.
/// - محدودیت نرخ بین‌بچی: حداکثر N درخواست در دقیقه و M در ساعت (از تنظیمات).
/// - حفظ `Retry-After` روی 429 (اولویت بر بکاف).
/// - ذخیرهٔ صف بین ریستارت وقتی ارسال ناموفق است یا هنگام خاموشی.
/// </summary>
internal sealed class LogUploader : IDisposable
{
    private const int MaxPending = 2000;
    private const int BatchSize = 100;

    /// <summary>
    /// Holds up to 5000 unread events and, being DropOldest, discards the oldest when full, so
    /// Enqueue never blocks; only RunAsync and Flush read it.
    /// </summary>
    private readonly Channel<LogEvent> _inbox = Channel.CreateBounded<LogEvent>(
        new BoundedChannelOptions(5000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly AppLogOptions _options;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private readonly List<LogEvent> _pending = [];
    private readonly object _pendingGate = new();
    /// <summary>
    /// Held for a whole take-send-remove cycle by either RunAsync or Flush, because both remove the
    /// sent batch by count from the front of _pending and would remove the wrong events if they
    /// interleaved.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    /// <summary>
    /// Consecutive failed sends: raised on each Retry, reset on Success or Dropped, read by
    /// BackoffDelay.
    /// </summary>
    private int _failures;

    // نرخ-محدود: count در پنجرهٔ 1 دقیقه و 1 ساعت؛ nextSendAllowedUtc برای فاصله‌گذاری بین بچ‌ها.
    private readonly object _rateGate = new();
    private DateTime _rateWindowStart = DateTime.UtcNow;
    private int _rateWindowCount;
    private DateTime _hourWindowStart = DateTime.UtcNow;
    private int _hourCount;
    private DateTime _nextSendAllowedUtc = DateTime.MinValue;

    public LogUploader(AppLogOptions options)
    {
        _options = options;
        _http = new HttpClient(new DnsFallbackHandler(new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(15) };
        // Runs before the loop starts, so LoadPending's unlocked writes to _pending cannot race
        // with RunAsync.
        LoadPending();
        _loop = Task.Run(RunAsync);
    }

    public void Enqueue(LogEvent entry) => _inbox.Writer.TryWrite(entry);

    private async Task RunAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                {
                    // Waking at least every 10 seconds lets the loop retry events still in
                    // _pending, such as ones loaded from disk or left by a failed send, even when
                    // nothing new arrives.
                    wait.CancelAfter(TimeSpan.FromSeconds(10));
                    try { await _inbox.Reader.WaitToReadAsync(wait.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
                }
                if (_stop.IsCancellationRequested) return;

                await _cycleGate.WaitAsync(_stop.Token).ConfigureAwait(false);
                try
                {
                    List<LogEvent> batch;
                    lock (_pendingGate)
                    {
                        while (_inbox.Reader.TryRead(out var item)) _pending.Add(item);
                        // Trims the oldest; e.g. 2300 pending leaves the newest 2000.
                        if (_pending.Count > MaxPending) _pending.RemoveRange(0, _pending.Count - MaxPending);
                        // The batch is a copy; its events stay in _pending until the outcome is
                        // known, so a failure loses none of them.
                        batch = _pending.Take(BatchSize).ToList();
                    }
                    if (batch.Count == 0) continue;

                    // محدودیت نرخ پیش از ارسال.
                    await WaitForSendSlotAsync(_stop.Token).ConfigureAwait(false);
                    if (_stop.IsCancellationRequested) return;

                    var result = await SendAsync(batch, _stop.Token).ConfigureAwait(false);

                    if (result.Outcome == SendOutcome.Retry) // شبکه/5xx/429 → بکاف (با Retry-After اگر موجود است)
                    {
                        // Persists the full list, including the unsent batch, before waiting, so a
                        // restart during the wait resumes from the file.
                        SavePending();
                        _failures++;
                        // A 429's Retry-After takes precedence over backoff; _failures is
                        // incremented first, so the first failure backs off about 10 seconds.
                        var delay = result.RetryAfter ?? BackoffDelay();
                        await DelayAsync(delay, _stop.Token).ConfigureAwait(false);
                        continue;
                    }

                    lock (_pendingGate)
                    {
                        // Success and Dropped both remove the batch; Min guards against the list
                        // having become shorter than the batch.
                        _pending.RemoveRange(0, Math.Min(batch.Count, _pending.Count));
                        _failures = 0;
                    }
                    bool stillPending;
                    lock (_pendingGate) { stillPending = _pending.Count > 0; }
                    // Keeps the file in step with memory: rewritten while events remain, deleted
                    // once the list is empty.
                    if (stillPending) SavePending();
                    else TryDeletePendingFile();
                }
                finally { _cycleGate.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch { /* هرگز نباید پروسه را ناپایدار کند */ }
    }

    /// <summary>همگام‌ساز محدودیت نرخ بین‌بچی (thread-safe).</summary>
    private async Task WaitForSendSlotAsync(CancellationToken ct)
    {
        // Loops because after sleeping a window may have rolled over, so every limit is rechecked
        // under the lock.
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            lock (_rateGate)
            {
                var now = DateTime.UtcNow;
                // Fixed windows restart at the current time once a minute or an hour has passed
                // since their start, resetting their counts.
                if (now - _rateWindowStart >= TimeSpan.FromMinutes(1))
                {
                    _rateWindowStart = now;
                    _rateWindowCount = 0;
                }
                if (now - _hourWindowStart >= TimeSpan.FromHours(1))
                {
                    _hourWindowStart = now;
                    _hourCount = 0;
                }

                var wBatch = _nextSendAllowedUtc > now ? _nextSendAllowedUtc - now : TimeSpan.Zero;
                // With a limit of 6 per minute and 6 already sent 40 seconds into the window, this
                // waits the remaining 20 seconds; a limit of zero or less disables the check.
                var wMin = _options.UploadMaxRequestsPerMinute > 0 && _rateWindowCount >= _options.UploadMaxRequestsPerMinute
                    ? _rateWindowStart.AddMinutes(1) - now
                    : TimeSpan.Zero;
                var wHour = _hourCount >= _options.UploadMaxRequestsPerHour && _options.UploadMaxRequestsPerHour > 0
                    ? _hourWindowStart.AddHours(1) - now
                    : TimeSpan.Zero;

                // The longest of the three waits wins, so all limits hold at once.
                wait = wBatch;
                if (wMin > wait) wait = wMin;
                if (wHour > wait) wait = wHour;

                // Taking the slot counts the send before it happens, so failed sends also use up
                // quota.
                if (wait <= TimeSpan.Zero)
                {
                    _rateWindowCount++;
                    _hourCount++;
                    _nextSendAllowedUtc = now + BatchSpacing();
                    return;
                }
            }

            try { await Task.Delay(wait, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    private TimeSpan BatchSpacing()
    {
        var spacing = _options.UploadBatchSpacingMs;
        if (spacing <= 0) return TimeSpan.Zero;
        // Random factor 0.8–1.2; e.g. 1000 ms spacing yields 800–1200 ms.
        return TimeSpan.FromMilliseconds(spacing * (0.8 + Random.Shared.NextDouble() * 0.4));
    }

    private TimeSpan BackoffDelay()
    {
        // _failures 1 gives 10 s, 2 gives 20 s, and 6 or more gives 320 capped to 300 s; jitter
        // then yields 8–12 s on the first failure and 240–360 s at the cap, never below 1 s.
        var seconds = Math.Min(300, 5 * Math.Pow(2, Math.Min(_failures, 6)));
        var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
        return TimeSpan.FromSeconds(Math.Max(1, seconds * jitter));
    }

    private async Task DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    private enum SendOutcome { Success, Dropped, Retry }
    private readonly record struct SendResult(SendOutcome Outcome, TimeSpan? RetryAfter = null);

    private async Task<SendResult> SendAsync(List<LogEvent> batch, CancellationToken ct)
    {
        // With upload off or no server address the batch reports success, so events are discarded
        // instead of piling up.
        if (!_options.UploadEnabled || string.IsNullOrWhiteSpace(_options.ServerBaseUrl)) return new SendResult(SendOutcome.Success);

        try
        {
            var hardwareId = _options.HardwareIdProvider?.Invoke();
            // Without a hardware id nothing is sent and the batch is retried with backoff.
            if (string.IsNullOrWhiteSpace(hardwareId)) return new SendResult(SendOutcome.Retry);

            var url = _options.ServerBaseUrl.TrimEnd('/') + "/api/client/logs";
            // سقف 4000 کاراکتر روی DataJson تا بچ بزرگ نشود.
            var capped = batch.Select(e =>
            {
                var data = e.DataJson;
                // Truncation writes back into the event object, so the shortened value is also
                // what stays in _pending and the saved file.
                if (data is { Length: > 4000 }) e.DataJson = data[..4000];
                return e;
            }).ToList();
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new
                {
                    licenseKey = _options.LicenseKeyProvider?.Invoke(),
                    hardwareId,
                    appVersion = _options.AppVersion,
                    machineName = Environment.MachineName,
                    events = capped
                }, options: Json)
            };
            request.Headers.TryAddWithoutValidation("X-Hardware-Id", hardwareId);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return new SendResult(SendOutcome.Success);
            var code = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new SendResult(SendOutcome.Retry, RetryAfterFrom(response) ?? TimeSpan.FromSeconds(30));
            // Other 4xx codes mean the server refused the batch; Dropped makes the caller remove
            // it so it is not resent forever.
            if (code >= 400 && code < 500) return new SendResult(SendOutcome.Dropped);
            return new SendResult(SendOutcome.Retry);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new SendResult(SendOutcome.Retry); }
        catch { return new SendResult(SendOutcome.Retry); }
    }

    /// <summary>Retry-After (ثانیه یا تاریخ HTTP) را به یک تأخیر کلمپ‌شده تبدیل می‌کند.</summary>
    private static TimeSpan? RetryAfterFrom(HttpResponseMessage response)
    {
        var headers = response.Headers;
        if (headers.RetryAfter == null) return null;
        TimeSpan result;
        // Delta is a seconds value, Date an absolute HTTP date turned into time remaining; a date
        // already past gives a negative span, which is raised to 1 second below, and anything over
        // 15 minutes is cut to 15.
        if (headers.RetryAfter.Delta.HasValue) result = headers.RetryAfter.Delta.Value;
        else if (headers.RetryAfter.Date.HasValue)
            result = headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
        else return null;
        if (result < TimeSpan.FromSeconds(1)) result = TimeSpan.FromSeconds(1);
        if (result > TimeSpan.FromMinutes(15)) result = TimeSpan.FromMinutes(15);
        return result;
    }

    /// <summary>تلاش همگام برای ارسال نهایی صف در خاموشی (best-effort؛ هرگز طولانی نشود).</summary>
    public void Flush(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        try
        {
            lock (_pendingGate) { while (_inbox.Reader.TryRead(out var item)) _pending.Add(item); }

            while (DateTime.UtcNow < until)
            {
                // Short waits let the loop keep checking the deadline while RunAsync holds the
                // gate mid-cycle.
                if (!_cycleGate.Wait(TimeSpan.FromMilliseconds(100))) continue;
                try
                {
                    List<LogEvent> batch;
                    lock (_pendingGate)
                    {
                        // Everything is sent, so a file saved by an earlier failure goes too.
                        if (_pending.Count == 0) { TryDeletePendingFile(); return; }
                        batch = _pending.Take(BatchSize).ToList();
                    }

                    // Each send is cancelled at the shared deadline; a cancelled or failed send
                    // comes back as Retry.
                    using var flushCts = new CancellationTokenSource(until - DateTime.UtcNow);
                    var token = flushCts.Token;
                    var result = Task.Run(() => SendAsync(batch, token)).GetAwaiter().GetResult();
                    if (result.Outcome == SendOutcome.Retry)
                    {
                        // On failure the list is saved and flushing stops rather than retrying
                        // within the shutdown window.
                        SavePending();
                        return;
                    }
                    lock (_pendingGate) { _pending.RemoveRange(0, Math.Min(batch.Count, _pending.Count)); }
                }
                finally { _cycleGate.Release(); }
            }
        }
        catch { /* خاموشی اپ نباید هنگ کند */ }
    }

    public void Dispose()
    {
        // Cancellation ends the loop's waits; the loop then gets up to 2 seconds to finish its
        // current cycle.
        _stop.Cancel();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
        // Whatever is still pending is written for the next start; an empty list leaves any
        // existing file untouched.
        SavePending();
        _http.Dispose();
        _cycleGate.Dispose();
    }

    // ---------- ذخیرهٔ صف بین ریستارت ----------
    private string PendingFilePath
    {
        get
        {
            var dir = !string.IsNullOrWhiteSpace(_options.LogDirectory)
                ? _options.LogDirectory!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupManager", "Logs", _options.Source == DesktopLogSource.DesktopService ? "Service" : "Desktop");
            // Service and desktop processes use different file names so they never overwrite each
            // other's queue.
            return Path.Combine(dir, _options.Source == DesktopLogSource.DesktopService ? "pending-logs-service.jsonl" : "pending-logs.jsonl");
        }
    }

    private void LoadPending()
    {
        try
        {
            var path = PendingFilePath;
            if (!File.Exists(path)) return;
            // Each non-empty line is one JSON event; malformed lines are skipped.
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var item = JsonSerializer.Deserialize<LogEvent>(line, Json);
                    if (item != null) _pending.Add(item);
                }
                catch (JsonException)
                {
                    // Skip malformed entries; don't fail the whole load over one bad line.
                }
            }
            // Deleted once read, so these events live only in memory until the next SavePending.
            File.Delete(path);
        }
        catch { /* ignore */ }
    }

    private void SavePending()
    {
        try
        {
            List<LogEvent> snapshot;
            // Copies under the lock and writes outside it, so the lock is not held during disk
            // I/O; an empty list returns without touching the file.
            lock (_pendingGate) { if (_pending.Count == 0) return; snapshot = new List<LogEvent>(_pending); }
            var path = PendingFilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var sb = new System.Text.StringBuilder();
            foreach (var e in snapshot) sb.AppendLine(JsonSerializer.Serialize(e, Json));
            // Overwrites the whole file with one JSON line per event.
            File.WriteAllText(path, sb.ToString());
        }
        catch { /* ignore */ }
    }

    private void TryDeletePendingFile()
    {
        try
        {
            var path = PendingFilePath;
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for both the request body
    /// and the pending file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
