/*
 * Uploads a local backup file to the management server's backups endpoint, and asks that server to
 * prune older backups of a job. UploadAsync checks the configuration, the activation code and the
 * file. It then sends files up to the chunk size in one multipart POST and larger files through
 * the chunked path, falling back to the single POST when that path reports it is unsupported.
 * Chunk progress is kept in a JSON manifest under the pending-upload folder, keyed by file path
 * and job id, so an interrupted upload can resume. Every request builds its own HttpClient and
 * carries the API key plus the hardware id and activation code from the license service.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;

namespace BackupManager.Core.Transfer;

public partial class CompanyCloudUploader : IFileUploader
{
    /// <summary>
    /// 8 MiB, or 8,388,608 bytes. A file of exactly this size still goes in one request; larger
    /// files are split into pieces of this length, with only the last piece shorter.
    /// </summary>
    private const int ChunkSizeBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Timeout for the chunk completion request; the whole-file request allows two hours and
    /// cleanup allows five minutes.
    /// </summary>
    private const int MaxNetworkWaitMinutes = 10;
    private readonly PanelApiSettings _panelApiSettings;
    private readonly LicenseService _licenseService;
    private readonly string _jobName;
    private readonly Guid _jobId;

    public CompanyCloudUploader(PanelApiSettings panelApiSettings, LicenseService licenseService, string jobName, Guid? jobId = null)
    {
        _panelApiSettings = panelApiSettings;
        _licenseService = licenseService;
        _jobName = jobName;
        // A missing job id becomes Guid.Empty, which still goes into the manifest file name, so
        // uploads of one path without a job id share a manifest.
        _jobId = jobId ?? Guid.Empty;
    }

    /// <summary>
    /// Checks run in a fixed order (server address, activation code, file existence), and each
    /// failure returns a localized message instead of throwing. Exceptions from either upload path
    /// also become a failed UploadResult, with cancellation reported under its own message.
    /// </summary>
    public async Task<UploadResult> UploadAsync(string localFile, string remoteFileName, UploadSession? session = null)
    {
        if (string.IsNullOrWhiteSpace(_panelApiSettings.BaseUrl))
        {
            return new UploadResult
            {
                Success = false,
                Message = Loc.T("cloud.no_address")
            };
        }

        var rawCode = _licenseService.GetRawActivationCode();
        if (string.IsNullOrWhiteSpace(rawCode))
        {
            return new UploadResult
            {
                Success = false,
                Message = Loc.T("cloud.not_activated")
            };
        }

        // Without a session the upload cannot be cancelled.
        var token = session?.Token ?? CancellationToken.None;

        try
        {
            var fileInfo = new FileInfo(localFile);
            if (!fileInfo.Exists)
            {
                return new UploadResult
                {
                    Success = false,
                    Message = Loc.F("engine.source_not_found", localFile)
                };
            }

            // Example: a 5 MiB file goes whole, while a 20 MiB file goes in three pieces of 8, 8
            // and 4 MiB.
            if (fileInfo.Length <= ChunkSizeBytes)
            {
                return await UploadWholeFileAsync(localFile, remoteFileName, session, token);
            }

            // The flag means the server has no chunk endpoint, which the warning describes as a
            // 404. The whole file is then resent in one request, and any chunk progress is not
            // reused.
            var (result, notSupported) = await UploadChunkedAsync(localFile, remoteFileName, fileInfo, session, token);
            if (notSupported)
            {
                AppLogger.Warning("Company cloud chunk endpoint not available (404); falling back to single-request upload");
                return await UploadWholeFileAsync(localFile, remoteFileName, session, token);
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            return new UploadResult { Success = false, Message = Loc.T("transfer.cancelled") };
        }
        catch (Exception ex)
        {
            return new UploadResult
            {
                Success = false,
                Message = Loc.F("cloud.failed", ex.Message),
                Exception = ex
            };
        }
    }

    /// <summary>
    /// Sends the file as multipart form data with hardwareId, activationCode and jobName fields and
    /// the file under "file", using a two-hour client timeout. A non-success status returns the
    /// status code and the response body in the message.
    /// </summary>
    private async Task<UploadResult> UploadWholeFileAsync(string localFile, string remoteFileName, UploadSession? session, CancellationToken token)
    {
        try
        {
            using var httpClient = CreateClient(TimeSpan.FromHours(2));

            using var form = new MultipartFormDataContent
            {
                { new StringContent(_licenseService.CurrentHardwareId), "hardwareId" },
                { new StringContent(_licenseService.GetRawActivationCode() ?? ""), "activationCode" },
                { new StringContent(_jobName), "jobName" }
            };

            await using var fileStream = File.OpenRead(localFile);
            // The stream is wrapped only when a progress sink exists; the wrapper reports bytes as
            // the HTTP content reads them from disk.
            Stream file = session?.Progress != null
                ? new ProgressReportingStream(fileStream, session.Progress, "CompanyCloud")
                : fileStream;
            var fileContent = new StreamContent(file);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The server receives the local file name; this path never sends remoteFileName.
            form.Add(fileContent, "file", Path.GetFileName(localFile));

            // A trailing slash on the base address is removed so that the joined path has a single
            // slash.
            var url = _panelApiSettings.BaseUrl.TrimEnd('/') + "/api/centers/backups";
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            request.Headers.Add("X-Api-Key", _panelApiSettings.ApiKey);

            var response = await httpClient.SendAsync(request, token);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(token);
                return new UploadResult
                {
                    Success = false,
                    Message = Loc.F("cloud.rejected", (int)response.StatusCode, errorBody)
                };
            }
            // The remote path is assembled locally for display and is not read from the server
            // response.
            return new UploadResult
            {
                Success = true,
                RemotePath = "centers/.../" + _jobName + "/.../" + Path.GetFileName(localFile),
                Message = Loc.T("cloud.uploaded")
            };
        }
        catch (OperationCanceledException)
        {
            return new UploadResult { Success = false, Message = Loc.T("transfer.cancelled") };
        }
        catch (Exception ex)
        {
            return new UploadResult
            {
                Success = false,
                Message = Loc.F("cloud.failed", ex.Message),
                Exception = ex
            };
        }
    }

    /// <summary>
    /// Resume manifest for one chunked upload, stored as indented JSON. Done lists the indices of
    /// pieces already sent, ChunkSize and TotalChunks record how the file was split, and UploadKey
    /// is an optional server key sent back with the completion request.
    /// </summary>
    private sealed class ChunkState
    {
        public Guid JobId { get; set; }
        public string LocalFile { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public string JobName { get; set; } = "";
        public int ChunkSize { get; set; }
        public int TotalChunks { get; set; }
        public List<int> Done { get; set; } = new();
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public string? UploadKey { get; set; }
    }

    /// <summary>
    /// Returns the manifest and its file path for this file and job. A stored manifest is reused
    /// only when it parses and its size, path (ignoring case) and piece count all match the current
    /// file. Otherwise a fresh manifest with no finished pieces is returned but not yet written, so
    /// the caller must save it.
    /// </summary>
    private (ChunkState State, string Path) LoadOrCreateChunkState(string localFile, string remoteFileName, FileInfo fileInfo)
    {
        var folder = PendingUploadStore.Folder;
        Directory.CreateDirectory(folder);
        // The name comes from the first 16 hex digits of a SHA-1 over the lower-cased path, a bar
        // and the job id, so the same file for the same job always maps to the same manifest.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(localFile.ToLowerInvariant() + "|" + _jobId)))[..16];
        var path = Path.Combine(folder, $"CloudChunk_{hash}.json");

        if (File.Exists(path))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<ChunkState>(File.ReadAllText(path));
                // Comparing TotalChunks against the current chunk size rejects a manifest made
                // with a different split.
                if (existing != null
                    && existing.FileSize == fileInfo.Length
                    && string.Equals(existing.LocalFile, localFile, StringComparison.OrdinalIgnoreCase)
                    && existing.TotalChunks == TotalChunks(fileInfo.Length))
                {
                    existing.UpdatedUtc = DateTime.UtcNow;
                    return (existing, path);
                }
            }
            catch (Exception ex)
            {
                // An unreadable manifest is not deleted here; the fresh state overwrites it at the
                // same path once saved.
                AppLogger.Warning("Cloud chunk manifest unreadable, starting over: " + ex.Message);
            }
        }

        var total = TotalChunks(fileInfo.Length);
        var fresh = new ChunkState
        {
            JobId = _jobId,
            LocalFile = localFile,
            FileName = remoteFileName,
            FileSize = fileInfo.Length,
            JobName = _jobName,
            ChunkSize = ChunkSizeBytes,
            TotalChunks = total,
            Done = new List<int>()
        };
        return (fresh, path);
    }

    /// <summary>
    /// Ceiling division: a 20 MiB file gives 20 / 8 = 2.5, rounded up to 3, and an exact 16 MiB
    /// gives 2.
    /// </summary>
    private static int TotalChunks(long length)
    {
        return (int)Math.Ceiling(length / (double)ChunkSizeBytes);
    }

    /// <summary>
    /// Stamps UpdatedUtc and overwrites the whole manifest each time; serialization and disk errors
    /// are left to the caller.
    /// </summary>
    private static void SaveState(ChunkState state, string path)
    {
        state.UpdatedUtc = DateTime.UtcNow;
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Asks the server to join the uploaded pieces. It sends an empty body with the same headers a
    /// piece carries, using index -1 and X-Upload-New 0, and reports success only when the JSON
    /// reply has done set to true; the server's key then becomes the remote path. Any exception,
    /// cancellation included, becomes a failed result with the exception attached.
    /// </summary>
    private async Task<UploadResult> CompleteChunksAsync(ChunkState state, CancellationToken token)
    {
        try
        {
            using var http = CreateClient(TimeSpan.FromMinutes(MaxNetworkWaitMinutes));
            using var content = new ByteArrayContent(Array.Empty<byte>());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var request = new HttpRequestMessage(HttpMethod.Post, _panelApiSettings.BaseUrl.TrimEnd('/') + "/api/centers/backups/chunk")
            { Content = content };
            request.Headers.Add("X-Api-Key", _panelApiSettings.ApiKey);
            request.Headers.Add("X-Hardware-Id", _licenseService.CurrentHardwareId);
            request.Headers.Add("X-Activation-Code", _licenseService.GetRawActivationCode() ?? "");
            request.Headers.Add("X-Job-Name", _jobName);
            request.Headers.Add("X-File-Name", state.FileName);
            // Index -1 marks this as the completion call rather than a piece.
            request.Headers.Add("X-Chunk-Index", "-1");
            request.Headers.Add("X-Chunk-Total", state.TotalChunks.ToString());
            request.Headers.Add("X-File-Size", state.FileSize.ToString());
            request.Headers.Add("X-Upload-New", "0");
            // The key header is sent only when the server handed out a key earlier.
            if (state.UploadKey != null)
            {
                request.Headers.Add("X-Upload-Key", state.UploadKey);
            }

            using var response = await http.SendAsync(request, token);
            var body = await response.Content.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                return new UploadResult
                {
                    Success = false,
                    Message = Loc.F("cloud.rejected", (int)response.StatusCode, body)
                };
            }

            using var doc = JsonDocument.Parse(body);
            // A success status without done set to true means the server is still missing pieces,
            // which ends in the failure below.
            if (doc.RootElement.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
            {
                return new UploadResult
                {
                    Success = true,
                    RemotePath = doc.RootElement.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "",
                    Message = Loc.T("cloud.uploaded")
                };
            }

            return new UploadResult
            {
                Success = false,
                Message = Loc.F("cloud.failed", "chunks not complete on server")
            };
        }
        catch (Exception ex)
        {
            return new UploadResult
            {
                Success = false,
                Message = Loc.F("cloud.failed", ex.Message),
                Exception = ex
            };
        }
    }

    /// <summary>
    /// Sums the sizes of every piece listed in Done, in any order, and caps the sum at the file
    /// size. Example: for a 20 MiB file with Done = {0, 2}, the total is 8 + 4 = 12 MiB.
    /// </summary>
    private static long BytesThrough(ChunkState state, int nextIndex)
    {
        long total = 0;
        foreach (var idx in state.Done)
        {
            total += ChunkBytes(state, idx);
        }
        return Math.Min(total, state.FileSize);
    }

    /// <summary>
    /// Computes the length of one piece from its offset. For index 2 of a 20 MiB file the offset is
    /// 16 MiB, so the result is min(8, 4) = 4 MiB.
    /// </summary>
    private static long ChunkBytes(ChunkState state, int index)
    {
        var offset = (long)index * state.ChunkSize;
        return Math.Min(state.ChunkSize, state.FileSize - offset);
    }

    /// <summary>
    /// Gives each piece a progress sink that maps its own byte count onto whole-file progress. A
    /// proxy is returned even without a session, and it then reports nothing.
    /// </summary>
    private IProgress<UploadProgress>? MakePartProgress(UploadSession? session, ChunkState state, int index, long offset)
    {
        var parent = session?.Progress;
        var fileSize = state.FileSize;
        return new ProgressProxy(parent, offset, fileSize);
    }

    /// <summary>
    /// Deletes a file and ignores every failure, including a file that is already gone.
    /// </summary>
    private static void PendingUploadStoreDeleteQuiet(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Shifts piece-level progress by the piece's start offset and replaces the total with the file
    /// size. Example: a piece starting at 16 MiB that has sent 1 MiB of a 20 MiB file reports 17 of
    /// 20 MiB.
    /// </summary>
    private sealed class ProgressProxy : IProgress<UploadProgress>
    {
        private readonly IProgress<UploadProgress>? _inner;
        private readonly long _offset;
        private readonly long _total;

        public ProgressProxy(IProgress<UploadProgress>? inner, long offset, long total)
        {
            _inner = inner;
            _offset = offset;
            _total = total;
        }

        public void Report(UploadProgress value)
        {
            _inner?.Report(new UploadProgress
            {
                Destination = value.Destination,
                BytesTransferred = _offset + value.BytesTransferred,
                TotalBytes = _total,
                SpeedKBps = value.SpeedKBps,
                Status = value.Status
            });
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper that counts bytes as they are read and reports the running
    /// total against the inner stream's length. Seeking, writing and setting the position all
    /// throw.
    /// </summary>
    private sealed class ProgressReportingStream : Stream
    {
        private readonly Stream _inner;
        private readonly IProgress<UploadProgress> _progress;
        private readonly string _destinationLabel;
        private long _bytesRead;

        public ProgressReportingStream(Stream inner, IProgress<UploadProgress> progress, string destinationLabel)
        {
            _inner = inner;
            _progress = progress;
            _destinationLabel = destinationLabel;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            ReportProgress(read);
            return read;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var read = await _inner.ReadAsync(buffer, offset, count, cancellationToken);
            ReportProgress(read);
            return read;
        }

        private void ReportProgress(int readCount)
        {
            // A zero-byte read marks the end of the stream and produces no report.
            if (readCount <= 0)
            {
                return;
            }

            _bytesRead += readCount;
            _progress.Report(new UploadProgress
            {
                Destination = _destinationLabel,
                BytesTransferred = _bytesRead,
                TotalBytes = _inner.Length
            });
        }

        public override void Flush() => _inner.Flush();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the wrapper also disposes the wrapped stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Builds a new client for each request, and the caller disposes it. Requests pass through
    /// LoggingHttpHandler and DnsFallbackHandler before reaching the socket handler. That handler
    /// uses the system proxy with default credentials, allows eight seconds to connect, recycles
    /// pooled connections after five minutes and accepts only TLS 1.2 or 1.3.
    /// </summary>
    private static HttpClient CreateClient(TimeSpan timeout)
    {
        var client = new HttpClient(new LoggingHttpHandler(new DnsFallbackHandler(new SocketsHttpHandler
        {
            UseProxy = true,
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        })));

        // The overall timeout applies to one request and is set by each caller.
        client.Timeout = timeout;
        return client;
    }

    /// <summary>
    /// Asks the server to delete older backups of this job whose names start with namePrefix,
    /// keeping the newest keepLastFiles, and copies the counts from its JSON reply into a
    /// RetentionResult. All failures, including a missing address or activation code, come back as
    /// a result with a message rather than as an exception.
    /// </summary>
    public async Task<RetentionResult> CleanupAsync(string namePrefix, int keepLastFiles)
    {
        var result = new RetentionResult { StartTime = DateTime.UtcNow };
        try
        {
            var rawCode = _licenseService.GetRawActivationCode();
            if (string.IsNullOrWhiteSpace(_panelApiSettings.BaseUrl) || string.IsNullOrWhiteSpace(rawCode))
            {
                result.Success = false;
                result.Messages.Add(Loc.T("cloud.retention_not_configured"));
                return result;
            }

            using var httpClient = CreateClient(TimeSpan.FromMinutes(5));
            var url = _panelApiSettings.BaseUrl.TrimEnd('/') + "/api/centers/backups/cleanup";

            // keepLast is raised to at least 1, so a count of 0 or below still keeps one backup.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = System.Net.Http.Json.JsonContent.Create(new
                {
                    hardwareId = _licenseService.CurrentHardwareId,
                    activationCode = rawCode,
                    jobName = _jobName,
                    namePrefix = namePrefix,
                    keepLast = Math.Max(1, keepLastFiles),
                })
            };

            request.Headers.Add("X-Api-Key", _panelApiSettings.ApiKey);
            // No cancellation token is passed, so only the five-minute client timeout limits this
            // call.
            var response = await httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                result.Success = false;
                result.Messages.Add(Loc.F("cloud.rejected", (int)response.StatusCode, responseContent));
                return result;
            }

            using var doc = JsonDocument.Parse(responseContent);
            // Each reply field is optional; a missing or non-numeric value leaves the matching
            // result property untouched.
            if (doc.RootElement.TryGetProperty("deleted", out var deletedProp) && deletedProp.TryGetInt32(out var deleted))
            {
                result.DeletedFiles = deleted;
            }
            if (doc.RootElement.TryGetProperty("freedBytes", out var freedProp) && freedProp.TryGetInt64(out var freed))
            {
                // The freed byte count is stored as the size before, with zero as the size after,
                // so their difference equals the bytes freed.
                result.TotalSizeBefore = freed;
                result.TotalSizeAfter = 0;
            }
            if (doc.RootElement.TryGetProperty("total", out var totalProp) && totalProp.TryGetInt32(out var total))
            {
                result.TotalFiles = total;
                // Example: a total of 7 with 4 deleted leaves 3 remaining. This uses DeletedFiles
                // as already set above.
                result.RemainingFiles = total - result.DeletedFiles;
            }

            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Messages.Add(Loc.F("cloud.failed", ex.Message));
            return result;
        }
        finally
        {
            // Runs on every return path, failures included, so EndTime is always set.
            result.EndTime = DateTime.UtcNow;
        }
    }
}
