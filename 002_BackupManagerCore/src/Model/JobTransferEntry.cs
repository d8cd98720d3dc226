namespace BackupManager.Core.Model;

/// <summary>
/// Задание и его секреты в переносимом виде.
/// </summary>
public sealed record JobTransferEntry
{
    /// <summary>
    /// Переносимое задание.
    /// </summary>
    public BackupJob Job { get; init; } = null!;

    /// <summary>
    /// Пароль сетевой папки задания, если он был сохранён.
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// Дополнительные пароли по порядку из общей страницы учётных записей.
    /// </summary>
    public IReadOnlyList<string?> AdditionalPasswords { get; init; } = [];

    /// <summary>
    /// Пароль от СУБД задания, если он был сохранён.
    /// </summary>
    public string? DatabasePassword { get; init; }

    /// <summary>
    /// Пароль шифрования резервных копий, если он был сохранён.
    /// </summary>
    public string? ArchivePassword { get; init; }

    /// <summary>
    /// Пароли выгрузки информационных баз по порядку.
    /// </summary>
    public IReadOnlyList<string?> OneCPasswords { get; init; } = [];
}
