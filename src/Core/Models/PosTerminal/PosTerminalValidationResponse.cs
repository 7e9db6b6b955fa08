/*
 * Carries whether a POS terminal exists and is active, with its identifiers.
 */
namespace Brilalin.LordaZo.Core.Models.PosTerminal;

public record PosTerminalValidationResponse(
    bool Exists,
    bool IsActive,
    Guid? TerminalId,
    string Name,
    string MachineIdentifier);
