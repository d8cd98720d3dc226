/*
 * Picks a brush for a job status string. Any status starting with "Error" gets Danger, "Success"
 * and "Ready" get Success, "Running" gets Primary, "Paused" and "Cancelled" get Warning, and
 * anything else, including null, gets TextMutedBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BackupManager.Converters
{
    public class StatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string status = value as string ?? "";
            var app = Application.Current;
            // The prefix test is case-sensitive and also matches statuses that carry text after
            // "Error".
            if (status.StartsWith("Error", StringComparison.Ordinal)) return app.FindResource("DangerBrush");
            if (status is "Success" or "Ready") return app.FindResource("SuccessBrush");
            if (status == "Running") return app.FindResource("PrimaryBrush");
            if (status == "Paused") return app.FindResource("WarningBrush");
            if (status == "Cancelled") return app.FindResource("WarningBrush");
            return app.FindResource("TextMutedBrush");
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
