namespace BackupManager.Core.Abstractions;

/// <summary>Одна база данных, видимая серверу.</summary>
public sealed record DatabaseInfo(string Name, long SizeBytes, bool IsSystem);
