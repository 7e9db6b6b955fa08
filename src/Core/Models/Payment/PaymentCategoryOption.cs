using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Core.Models.Payment;

/// <summary>
/// Categoria de pagamento para exibição no dropdown
/// </summary>
public sealed record PaymentCategoryOption(
    PaymentMethodType Type,
    string Label,
    string Icon,
    bool IsEnabled = true
);
