using System.Globalization;

namespace BackupManager.Core.Model;

/// The running log of one backup run: one line per step, the way a person reads it.
/// It keeps a current picture, not the history of any particular run.
public sealed class RunJournal
{
    /// How many spoken lines before the old ones are dropped. Enough to scroll
    /// comfortably, not enough to turn into a document.
    public const int MaxLines = 40;

    /// Between file-start lines there is always a quiet stretch: a person cannot
    /// read every file, only the fact that the run is moving.
    public static readonly TimeSpan DetailInterval = TimeSpan.FromSeconds(5);

    private readonly List<string> _lines = [];
    private BackupProgress? _last;
    private int _lastPercentStep = -1;
    private DateTimeOffset _lastDetailAt;

    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_lines) return _lines.ToArray();
        }
    }

    /// Remembers a jump of the indicator, adds a line when it is worth saying,
    /// and returns the whole log as it should look now.
    public IReadOnlyList<string> Add(BackupProgress progress, DateTimeOffset now)
    {
        lock (_lines)
        {
            var stamp = now.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            var previous = _last;
            _last = progress;

            // A new phase or a new disk is always a full stop: the previous step
            // is over, it is time to say what is next.
            if (previous is null || previous.Phase != progress.Phase || previous.Storage != progress.Storage)
            {
                var suffix = string.IsNullOrWhiteSpace(progress.Storage) ? string.Empty : " — " + progress.Storage;
                Append(stamp + "  " + PhaseNames.Describe(progress.Phase) + suffix);
                _lastDetailAt = now;
                _lastPercentStep = -1;   // after the pause the percentages are said again
                return _lines.ToArray();
            }

            // A change of attempt means a retry after a transport failure.
            if (progress.Attempt != previous.Attempt)
            {
                Append($"{stamp}  Попытка {progress.Attempt}: повтор после сбоя связи");
                _lastDetailAt = now;
                return _lines.ToArray();
            }

            if (now - _lastDetailAt < DetailInterval)
            {
                return _lines.ToArray();
            }

            // The percentages of the archive transfer go through the journal too,
            // but at step 10 percent — otherwise there would be hundreds of lines.
            if (progress.Phase is BackupPhase.VerifyingArchive or BackupPhase.UploadingArchive or BackupPhase.UploadingSnapshot
                && progress.Fraction is { } fraction)
            {
                var step = (int)(fraction * 10);
                if (step != _lastPercentStep && step > 0)
                {
                    _lastPercentStep = step;
                    Append($"{stamp}    {step * 10} %");
                    _lastDetailAt = now;
                }
            }
            else if (!string.IsNullOrWhiteSpace(progress.CurrentFile) && progress.CurrentFile != previous.CurrentFile)
            {
                var suffix = progress.TotalFiles > 0 ? $" ({progress.FilesProcessed} из {progress.TotalFiles})" : string.Empty;
                Append(stamp + "    " + progress.CurrentFile + suffix);
                _lastDetailAt = now;
            }

            return _lines.ToArray();
        }
    }

    private void Append(string line)
    {
        _lines.Add(line);
        if (_lines.Count > MaxLines)
        {
            _lines.RemoveAt(0);
        }
    }
}
