using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>
/// Абстракция хранилища. Пути — строки вида <c>share/dir/file</c>
/// (<c>share</c> — имя сетевого ресурса, <c>dir/file</c> — путь внутри него, разделитель косая
/// черта).
/// </summary>
public interface IStorageProvider : IAsyncDisposable
{
    /// <summary>Проверяет соединение и доступность указанного каталога.</summary>
    Task<StorageTestResult> TestConnectionAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Создаёт каталог вместе со всеми отсутствующими родителями.</summary>
    Task EnsureDirectoryAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Файлы и подкаталоги первого уровня указанного каталога.</summary>
    Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Сведения об одном файле; отсутствующий файл — <c>null</c>.</summary>
    Task<RemoteFileInfo?> GetFileInfoAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Загружает поток в хранилище.</summary>
    /// <param name="expectedLength">Ожидаемый размер потока; <c>null</c> — размер неизвестен.</param>
    Task UploadAsync(
        Stream source,
        string remotePath,
        long? expectedLength,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>Скачивает файл в поток.</summary>
    Task DownloadAsync(
        string remotePath,
        Stream destination,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>Переименовывает файл.</summary>
    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken);

    /// <summary>Удаляет файл.</summary>
    Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Есть ли каталог в хранилище.</summary>
    Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Имена подкаталогов первого уровня.</summary>
    Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Имена ресурсов сервера. По умолчанию пусто.</summary>
    public Task<IReadOnlyList<string>> ListServerSharesAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Свободное и общее место на томе, где лежит указанный путь. <c>null</c> — сведений нет.
    /// </summary>
    public Task<StorageCapacity?> GetCapacityAsync(string remotePath, CancellationToken cancellationToken)
        => Task.FromResult<StorageCapacity?>(null);
}
