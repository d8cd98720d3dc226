using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>
/// Чтение архива.
/// </summary>
public interface IArchiveReader
{
    /// <summary>Открывает архив на чтение.</summary>
    Task<IArchiveHandle> OpenAsync(string archivePath, CancellationToken cancellationToken);

    /// <summary>Открывает архив на чтение, подставляя пароль шифрования.</summary>
    Task<IArchiveHandle> OpenAsync(
        string archivePath,
        string? password,
        CancellationToken cancellationToken)
        => password is null
            ? OpenAsync(archivePath, cancellationToken)
            : throw new NotSupportedException("Это чтение архивов не умеет расшифровывать.");

    /// <summary>Проверяет архив указанным уровнем, отдавая байтовый ход этапа через <paramref name="progress"/>.</summary>
    Task<ArchiveVerificationResult> VerifyAsync(
        string archivePath,
        ArchiveVerificationLevel level,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>Проверяет архив указанным уровнем, подставляя пароль шифрования.</summary>
    Task<ArchiveVerificationResult> VerifyAsync(
        string archivePath,
        ArchiveVerificationLevel level,
        string? password,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
        => password is null
            ? VerifyAsync(archivePath, level, progress, cancellationToken)
            : throw new NotSupportedException("Это чтение архивов не умеет расшифровывать.");
}
