/*
 * Direction of a cash movement: withdrawal (sangria) or supply (suprimento).
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public enum CashMovementType
{
    Withdrawal = 0,
    Supply = 1
}
