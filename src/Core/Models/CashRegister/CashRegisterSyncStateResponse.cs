/*
 * Carries a cash register's state, optional closing time and authority, and active terminal ids.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record CashRegisterSyncStateResponse(
    Guid CashRegisterId,
    string State,
    DateTime? ClosedAt,
    string? ClosedByAuthority,
    List<Guid> ActiveTerminalIds
);
