/*
 * Whether a cash register is open or closed; Open is 0, the default value.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public enum CashRegisterStatus
{
    Open = 0,
    Closed = 1,
}
