/*
 * Copies a source stream to a destination in 256 KiB reads, honouring the session's pause and
 * cancellation and reporting progress after each written chunk. alreadyTransferred seeds the
 * count, so a resumed copy reports its totals from where it started.
 */
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Transfer;

/// <summary>
/// Потоковое копирование файла на удалённое хранилище чанками с поддержкой
/// паузы и отмены через UploadSession.
/// </summary>
internal static class ChunkedCopy
{
    private const int BufferSize = 256 * 1024;

    public static async Task CopyAsync(
        Stream source,
        Stream destination,
        long totalBytes,
        long alreadyTransferred,
        string destinationLabel,
        UploadSession? session)
    {
        var buffer = new byte[BufferSize];
        long transferred = alreadyTransferred;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long lastReportBytes = alreadyTransferred;
        var token = session?.Token ?? CancellationToken.None;

        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
        {
            // Pause is checked after each read and before its write, so a cancel seen here stops
            // the copy before that chunk is written.
            session?.WaitIfPaused();
            token.ThrowIfCancellationRequested();

            await destination.WriteAsync(buffer.AsMemory(0, read), token);
            transferred += read;

            var elapsed = sw.Elapsed.TotalSeconds;
            // Speed is averaged over the whole call, because lastReportBytes stays at
            // alreadyTransferred. For example, 1024 KiB sent in 4 s reports 256 KB/s.
            double speed = elapsed > 0 ? (transferred - lastReportBytes) / 1024.0 / elapsed : 0;

            session?.Progress?.Report(new UploadProgress
            {
                Destination = destinationLabel,
                BytesTransferred = transferred,
                TotalBytes = totalBytes,
                SpeedKBps = speed,
                Status = Loc.T("transfer.uploading")
            });
        }

        await destination.FlushAsync(token);
    }
}
