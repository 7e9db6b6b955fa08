namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// Payload for GET /api/CashRegister/current/attached-terminal.
/// </summary>
public record AttachedTerminalResponse(
    Guid TerminalSessionId,
    Guid CashRegisterId,
    Guid PosTerminalId,
    string PosTerminalName,
    Guid AttachedByUserId,
    string AttachedByUserName,
    DateTime AttachedAt,
    DateTime? DetachedAt);
