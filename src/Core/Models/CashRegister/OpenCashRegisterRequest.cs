/*
 * Request to open a cash register from a terminal with starting cash.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record OpenCashRegisterRequest(
    Guid PosTerminalId,
    decimal InitialCashAmount
);
