/*
 * Immutable closing line for one payment method, holding expected, actual and difference amounts
 * in one currency.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record PaymentMethodClosingEntry(
    string PaymentMethodType,
    decimal ExpectedAmount,
    decimal ActualAmount,
    decimal Difference,
    string Currency);
