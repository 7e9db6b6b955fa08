using System;
using System.Globalization;
using System.Windows.Data;

namespace Brilalin.LordaZo.Shared.Converters
{
    /// <summary>
    /// Converte nome do método de pagamento em texto traduzido.
    /// 
    /// - Cash: "Dinheiro"
    /// - DebitCard: "Débito"
    /// - CreditCard: "Crédito"
    /// - Pix: "Pix"
    /// - VoucherFood: "Alimentação"
    /// - VoucherMeal: "Refeição"
    /// </summary>
    public class PaymentMethodNameConverter : IValueConverter
    {
        /// <summary>
        /// Unknown strings are shown unchanged, so a new method name appears untranslated instead
        /// of failing.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Valor recebido como string (vindo de DTO)
            if (value is string typeString)
            {
                // Matching is exact and case-sensitive, so "cash" is not translated and falls to
                // the default.
                return typeString switch
                {
                    "Cash" => "Dinheiro",
                    "DebitCard" => "Débito",
                    "CreditCard" => "Crédito",
                    "Pix" => "Pix",
                    "VoucherFood" => "Alimentação",
                    "VoucherMeal" => "Refeição",
                    // Compatibilidade com valores antigos do sistema
                    "Card" => "Débito",
                    "FoodAllowance" => "Alimentação",
                    _ => typeString // Fallback: retorna o valor original
                };
            }

            // Se for outro tipo (enum legado ou objeto), serializa para string
            // Null yields an empty string rather than null so the bound text is blank.
            return value?.ToString() ?? string.Empty;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
