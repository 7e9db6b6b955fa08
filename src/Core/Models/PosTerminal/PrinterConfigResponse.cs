/*
 * Immutable printer options as strings and flags, matching the fields of PrinterSettings.
 */
namespace Brilalin.LordaZo.Core.Models.PosTerminal;

public record PrinterConfigResponse(
    string ConnectionType,
    string? ConnectionString,
    string PaperWidth,
    bool KitchenTicketEnabled,
    bool FiscalReceiptEnabled
);
