/*
 * Icon version of the status brush converter, running the same checks in the same order. An Error
 * prefix gives CircleAlert, Success or Ready gives CircleCheck, Running gives Loader, Paused gives
 * Pause and Cancelled gives TriangleAlert.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MahApps.Metro.IconPacks;

namespace BackupManager.Converters
{
    public class StatusToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string status = value as string ?? "";
            if (status.StartsWith("Error", StringComparison.Ordinal)) return PackIconLucideKind.CircleAlert;
            if (status is "Success" or "Ready") return PackIconLucideKind.CircleCheck;
            if (status == "Running") return PackIconLucideKind.Loader;
            if (status == "Paused") return PackIconLucideKind.Pause;
            if (status == "Cancelled") return PackIconLucideKind.TriangleAlert;
            // Any other status, including null or empty, gets the dashed circle.
            return PackIconLucideKind.CircleDashed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
