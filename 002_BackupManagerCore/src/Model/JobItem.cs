namespace BackupManager.Core.Model;

/// <summary>
/// Resultado do carregamento de um job individual: o nome do job e o
/// <see cref="BackupJob"/> carregado, com desestruturação nomeada
/// (<c>foreach (var (name, job) in ...)</c>).
/// </summary>
public sealed record JobItem(string Name, BackupJob? Job);
