namespace BackupManager.Core.Abstractions
{
    /// <summary>Один найденный при сканировании файл.</summary>
    public sealed record ScannedFile
    {
        /// <summary>Полный путь на диске.</summary>
        public required string FullPath { get; init; }

        /// <summary>Путь внутри архива.</summary>
        public required string ArchivePath { get; init; }

        /// <summary>Размер файла в байтах.</summary>
        public required long SizeBytes { get; init; }

        /// <summary>Время последнего изменения (UTC).</summary>
        public required DateTimeOffset LastWriteTimeUtc { get; init; }
    }
}
