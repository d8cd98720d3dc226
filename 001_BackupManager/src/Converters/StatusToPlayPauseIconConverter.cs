/*
 * Picks the icon for the start/pause button from a job status string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MahApps.Metro.IconPacks;

namespace BackupManager.Converters
{
    /// <summary>Icône du grand bouton Démarrer/Pause selon le statut du job.</summary>
    public class StatusToPlayPauseIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string status = value as string ?? "";
            // Only an exact "Running" shows Pause; every other status, including "Paused" and
            // null, shows Play.
            return status == "Running" ? PackIconLucideKind.Pause : PackIconLucideKind.Play;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
