/*
 * Immutable request record carrying a single machine identifier string.
 */
namespace Brilalin.LordaZo.Core.Models.PosTerminal;

public record ClaimPosTerminalRequest(string MachineIdentifier);
