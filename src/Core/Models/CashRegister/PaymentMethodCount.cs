/*
 * Immutable pairing of a payment method name with an actual amount.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record PaymentMethodCount(
    string PaymentMethod,
    decimal ActualAmount);
