/*
 * Payment method codes: 0 through 6 run in sequence, while Other sits apart at 99.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public enum PaymentMethodType
{
    Cash = 0,
    DebitCard = 1,
    Pix = 2,
    CreditCard = 3,
    VoucherFood = 4,
    VoucherMeal = 5,
    StoreCredit = 6, // Vale-troca (crédito de cliente)
    Other = 99
}
