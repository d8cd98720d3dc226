/*
 * Maps an ActivityKind to a Lucide icon, using the same categories as the brush converter. Info
 * and unknown values get the Info icon, and ConvertBack throws, so bindings must be one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MahApps.Metro.IconPacks;

namespace BackupManager.Converters
{
    public class ActivityKindToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            Services.ActivityKind.Success => PackIconLucideKind.CircleCheck,
            Services.ActivityKind.Warning => PackIconLucideKind.TriangleAlert,
            Services.ActivityKind.Danger  => PackIconLucideKind.CircleAlert,
            _ => PackIconLucideKind.Info,
        };

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
