/*
 * Maps an ActivityKind to an application-level brush. Info and any other value, including null,
 * fall back to PrimaryBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BackupManager.Converters
{
    public class ActivityKindToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            var app = Application.Current;
            // FindResource on Application.Current throws if a brush key is missing. ConvertBack
            // throws, so bindings must be one-way.
            return value switch
            {
                Services.ActivityKind.Success => app.FindResource("SuccessBrush"),
                Services.ActivityKind.Warning => app.FindResource("WarningBrush"),
                Services.ActivityKind.Danger  => app.FindResource("DangerBrush"),
                _ => app.FindResource("PrimaryBrush"),
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
