/*
 * Request body naming, by id, the one POS terminal to detach.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record DetachTerminalRequest(Guid PosTerminalId);
