/*
 * Immutable terminal snapshot. DeactivatedAt is nullable, and PrinterConfig defaults to null when
 * it is not passed.
 */
namespace Brilalin.LordaZo.Core.Models.PosTerminal;

public record PosTerminalResponse(
    Guid Id,
    Guid StoreId,
    string Name,
    string MachineIdentifier,
    string Status,
    DateTime CreatedAt,
    DateTime? DeactivatedAt,
    PrinterConfigResponse? PrinterConfig = null
);
