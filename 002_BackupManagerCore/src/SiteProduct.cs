namespace BackupManager.Core;

/// <summary>Продукт DralaRex, для которого сайт выдаёт ссылки и манифест обновлений.</summary>
public enum SiteProduct
{
    Backupper,
    Hub
}
