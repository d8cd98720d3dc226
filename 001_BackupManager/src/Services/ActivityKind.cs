namespace BackupManager.Services
{
    /// <summary>
    /// Catégorie visuelle d'une entrée du journal d'activité.
    /// </summary>
    public enum ActivityKind { Info, Success, Warning, Danger }
}
