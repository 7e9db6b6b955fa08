/*
 * Message record carrying the ids of a cash register and POS terminal.
 */
namespace Brilalin.LordaZo.Core.Messages;

public sealed record TerminalDetachedRemotelyMessage(
    Guid CashRegisterId,
    Guid PosTerminalId);
