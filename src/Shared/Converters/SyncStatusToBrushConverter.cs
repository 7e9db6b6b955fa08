/*
 * Maps a SyncStatus value to a brush for a status indicator: Synced gives green, Failed gives red,
 * and Pending gives orange. Any other input, including undefined enum values, null and values that
 * are not SyncStatus, also gets the orange Pending brush. The conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Brilalin.LordaZo.Features.History;

namespace Brilalin.LordaZo.Shared.Converters
{
    /// <summary>
    /// Converts SyncStatus enum to SolidColorBrush for status indicator ellipse.
    /// </summary>
    public class SyncStatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are static, so every binding that uses this converter shares the same
        /// three brush instances.
        /// </summary>
        private static readonly SolidColorBrush SyncedBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));   // Green
        private static readonly SolidColorBrush PendingBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));   // Orange
        private static readonly SolidColorBrush FailedBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47));     // Red

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SyncStatus status)
            {
                return status switch
                {
                    SyncStatus.Synced => SyncedBrush,
                    SyncStatus.Pending => PendingBrush,
                    SyncStatus.Failed => FailedBrush,
                    _ => PendingBrush
                };
            }
            // A value that is not a SyncStatus, such as null before data loads, is shown as
            // pending.
            return PendingBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws, so this converter only works with one-way bindings.
            throw new NotImplementedException();
        }
    }
}
