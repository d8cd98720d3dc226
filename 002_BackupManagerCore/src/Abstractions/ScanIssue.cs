namespace BackupManager.Core.Abstractions
{
    /// <summary>Причина, по которой объект не вошёл в архив.</summary>
    public sealed record ScanIssue(string Path, ScanIssueKind Kind, string Details);
}
