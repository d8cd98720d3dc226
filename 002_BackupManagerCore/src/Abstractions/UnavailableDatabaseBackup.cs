using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>
/// Копирование баз данных СУБД в этой сборке программы недоступно: реализация берётся
/// из сборки <c>BackupManager.Databases</c>, и без неё каждый вызов завершается отказом
/// конфигурации.
/// </summary>
public sealed class UnavailableDatabaseBackup : IDatabaseBackup
{
    private static Exception Unavailable() => new ConfigurationException(
        "Копирование баз данных в этой сборке программы недоступно.",
        "IDatabaseBackup не зарегистрирован: сборка BackupManager.Databases не подключена к процессу.");

    /// <inheritdoc/>
    public Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(
        DatabaseSource source, CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<DatabaseInfo>>(Unavailable());

    /// <inheritdoc/>
    public Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(
        DatabaseSource source, string workDirectory, IProgress<string>? progress,
        CancellationToken cancellationToken)
        => Task.FromException<IReadOnlyList<DatabaseDumpMetadata>>(Unavailable());

    /// <inheritdoc/>
    public Task RestoreAsync(
        DatabaseSource source, DatabaseDumpMetadata database, string dumpFilePath,
        string targetName, bool replaceExisting, CancellationToken cancellationToken)
        => Task.FromException(Unavailable());
}
