/*
 * Immutable request record that pairs a terminal name with a machine identifier.
 */
namespace Brilalin.LordaZo.Core.Models.PosTerminal;

public record CreatePosTerminalRequest(string Name, string MachineIdentifier);
