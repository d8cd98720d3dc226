namespace BackupManager.Core.Abstractions
{
    /// <summary>Объект, для которого рабочая копия не понадобилась (каталог или отсутствующий файл).</summary>
    public sealed record ShadowCopySkip(string Path, string Reason);
}
