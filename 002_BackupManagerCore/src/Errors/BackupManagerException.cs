using BackupManager.Core.Model;

namespace BackupManager.Core.Errors;

/// <summary>
/// Базовое исключение ядра. Несёт категорию, безопасный показу текст и техническую причину.
/// Контракт: UI и Service показывают только <see cref="UserMessage"/> и <see cref="Category"/>,
/// а <see cref="TechnicalDetails"/> уходит только в журнал.
/// </summary>
public class BackupManagerException : Exception
{
    public BackupManagerException(
        ErrorCategory category,
        string userMessage,
        string technicalDetails,
        Exception? innerException = null)
        : base(BuildMessage(category, userMessage, technicalDetails), innerException)
    {
        Category = category;
        UserMessage = userMessage;
        TechnicalDetails = technicalDetails;
    }

    public ErrorCategory Category { get; }

    public string UserMessage { get; }

    public string TechnicalDetails { get; }

    /// <summary>Стоит ли повторить операцию. Переопределяется производными типами.</summary>
    public virtual bool IsRetryable => Category is ErrorCategory.Network
        or ErrorCategory.Storage
        or ErrorCategory.TransferTimeout
        or ErrorCategory.Unknown;

    private static string BuildMessage(ErrorCategory category, string userMessage, string technicalDetails) =>
        $"[{category}] {userMessage} :: {technicalDetails}";
}

/// <summary>Ошибки слоя хранения.</summary>
public sealed class StorageException : BackupManagerException
{
    public StorageException(
        ErrorCategory category,
        string userMessage,
        string technicalDetails,
        Exception? innerException = null)
        : base(category, userMessage, technicalDetails, innerException)
    {
    }
}

/// <summary>Ошибки слоя архива. Неустранимы на месте.</summary>
public sealed class ArchiveException : BackupManagerException
{
    public ArchiveException(string userMessage, string technicalDetails, Exception? innerException = null)
        : base(ErrorCategory.Archive, userMessage, technicalDetails, innerException)
    {
    }

    public override bool IsRetryable => false;
}

/// <summary>
/// Имя записи при извлечении указывает за пределы каталога восстановления (Zip Slip): абсолютный
/// путь, диск или выход через «..». Это свидетельство порчи либо враждебности архива, а не сбой
/// окружения, поэтому тип сугубо неустранимый.
/// </summary>
public sealed class UnsafeArchiveEntryException : BackupManagerException
{
    public UnsafeArchiveEntryException(string entryName, string destinationRoot)
        : base(
            ErrorCategory.Archive,
            $"Архив содержит небезопасный путь «{entryName}» и не может быть извлечён безопасно.",
            $"Запись «{entryName}» после нормализации выходит за пределы каталога восстановления «{destinationRoot}».")
    {
        EntryName = entryName;
        DestinationRoot = destinationRoot;
    }

    public string EntryName { get; }

    public string DestinationRoot { get; }

    public override bool IsRetryable => false;
}

/// <summary>Ошибки конфигурации. Требуют вмешательства администратора.</summary>
public sealed class ConfigurationException : BackupManagerException
{
    public ConfigurationException(string userMessage, string technicalDetails, Exception? innerException = null)
        : base(ErrorCategory.Configuration, userMessage, technicalDetails, innerException)
    {
    }

    public override bool IsRetryable => false;
}
