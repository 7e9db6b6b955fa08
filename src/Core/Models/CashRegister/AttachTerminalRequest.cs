namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// Payload for POST /api/CashRegister/current/attach-terminal.
/// </summary>
public record AttachTerminalRequest(Guid PosTerminalId);
