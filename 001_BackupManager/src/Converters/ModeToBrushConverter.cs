/*
 * Colors a job's mode text by its prefix, ignoring case. Text starting with "Déplacement" gets
 * DangerBrush, text starting with "Miroir" gets WarningBrush, and everything else gets
 * SuccessBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BackupManager.Converters
{
    public class ModeToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A null or non-string value becomes empty text and so gets SuccessBrush.
            string mode = value as string ?? "";
            var app = Application.Current;
            if (mode.StartsWith("Déplacement", StringComparison.OrdinalIgnoreCase)) return app.FindResource("DangerBrush");
            if (mode.StartsWith("Miroir", StringComparison.OrdinalIgnoreCase)) return app.FindResource("WarningBrush");
            return app.FindResource("SuccessBrush");   // Ajout
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
