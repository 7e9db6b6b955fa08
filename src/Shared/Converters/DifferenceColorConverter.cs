using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Shared.Converters
{
    /// <summary>
    /// Converte CloseCashRegisterResponse em cor:
    /// - Vermelho (#DC3545): Diferença negativa
    /// - Verde (#28A745): Diferença positiva
    /// - Cinza (#666666): Diferença zero ou valor inválido
    /// </summary>
    public class DifferenceColorConverter : IValueConverter
    {
        /// <summary>
        /// A new brush is created on every call, so each binding gets its own unfrozen instance.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or any other type falls through to the gray default below.
            if (value is CloseCashRegisterResponse closingResult)
            {
                // Calcula diferença somando ClosingEntries
                decimal totalDifference = closingResult.ClosingEntries.Sum(e => e.Difference);

                // Vermelho se diferença negativa
                if (totalDifference < 0)
                {
                    // Example: entries with differences -10 and +4 sum to -6, so the result is red
                    // even though one entry is positive.
                    return new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
                }

                // Verde se diferença positiva
                if (totalDifference > 0)
                {
                    return new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
                }

                // Cinza se zero
                return new SolidColorBrush(Color.FromRgb(102, 102, 102)); // Gray
            }

            // Default: cinza se valor não é CloseCashRegisterResponse
            return new SolidColorBrush(Color.FromRgb(102, 102, 102)); // Gray
        }

        /// <summary>
        /// One-way only; a two-way binding that writes back will throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
