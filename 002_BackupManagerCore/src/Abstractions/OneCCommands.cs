using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions
{
    /// <summary>Информационная база из списка enterprise-клиента 1С.</summary>
    public sealed record OneCBaseInfo(string Name, string Connection, string ListedBy)
    {
        /// <summary>Папка базы, извлечённая из <see cref="Connection"/>.</summary>
        public string? FileFolder => OneCConnection.FileFolder(Connection);
    }

    /// <summary>Итог выгрузки одной базы.</summary>
    public sealed record OneCDumpResult(string BaseName, string FileName, long SizeBytes);

    /// <summary>Отказ при копировании базы 1С.</summary>
    public sealed class OneCBackupException : Exception
    {
        /// <inheritdoc/>
        public OneCBackupException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
