/*
 * Wraps each outgoing HTTP call to attach a fresh correlation id, time the call, and write one
 * desktop.http.request entry through AppLog.Write. It does this whether the call returns a
 * response or throws.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace BackupManager.Core.Logging;

public sealed class LoggingHttpHandler : DelegatingHandler
{
    public LoggingHttpHandler()
    {
    }

    public LoggingHttpHandler(HttpMessageHandler inner) : base(inner)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var correlation = AppLog.NewCorrelationId();
        // The same id goes into the header and into both log calls, which links a log entry to its
        // request.
        request.Headers.TryAddWithoutValidation("X-Correlation-Id", correlation);

        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        path = Regex.Replace(path, "/bot[^/]+", "/bot***");
        var target = $"{request.Method} {request.RequestUri?.Host}{path}";

        var sw = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            sw.Stop();
            var status = (int)response.StatusCode;
            // For example, 503 logs as Error, 404 as Warning, and 302 as Information.
            var level = status >= 500 ? AppLogLevel.Error : status >= 400 ? AppLogLevel.Warning : AppLogLevel.Information;
            AppLog.Write(level, "desktop.http.request", null, new object?[] { $"{target} → {status} ({sw.ElapsedMilliseconds} ms)" }, new { Status = status, DurationMs = sw.ElapsedMilliseconds }, null, null, correlation);
            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            AppLog.Write(AppLogLevel.Error, "desktop.http.request", ex, new object?[] { $"{target} ✗ {ex.GetType().Name} ({sw.ElapsedMilliseconds} ms)" }, new { DurationMs = sw.ElapsedMilliseconds }, null, null, correlation);
            throw;
        }
    }
}
