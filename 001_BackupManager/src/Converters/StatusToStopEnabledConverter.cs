/*
 * Turns a job status string into the Stop button's enabled flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BackupManager.Converters
{
    /// <summary>Le bouton Arrêter n'est utile que pendant une copie en cours ou en pause.</summary>
    public class StatusToStopEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string status = value as string ?? "";
            // Returns a boxed bool that is true only for exactly "Running" or "Paused". Null,
            // empty and every other status give false.
            return status is "Running" or "Paused";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
