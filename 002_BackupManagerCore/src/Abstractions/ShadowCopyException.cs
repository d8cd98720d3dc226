namespace BackupManager.Core.Abstractions;

/// <summary>Не удалось получить рабочую копию.</summary>
public sealed class ShadowCopyException : Exception
{
    /// <inheritdoc/>
    public ShadowCopyException(string message, Exception? inner = null) : base(message, inner) { }
}
