namespace BackupManager.Core.Model;

/// <summary>
/// Элемент предварительной проверки переноса.
/// </summary>
public sealed record JobImportPlanItem
{
    /// <summary>
    /// Переносимое задание.
    /// </summary>
    public required BackupJob Job { get; init; }

    /// <summary>
    /// Пакет содержит пароль для создания задания.
    /// </summary>
    public bool HasPassword { get; init; }

    /// <summary>
    /// Текущее имя задания, которое будет заменено подтверждённым импортом.
    /// </summary>
    public string? ReplacesExistingName { get; init; }
}
