/*
 * Carries a register closing: the counted amounts keyed by payment-method type, the close time,
 * and optional notes, closing user, close id and closing float.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class CashRegisterClosedEventPayload
{
    public string CashRegisterId { get; set; } = string.Empty;
    public DateTime ClosedAt { get; set; }
    /// <summary>Valor contado por tipo de forma de pagamento.</summary>
    public Dictionary<string, decimal> ActualAmounts { get; set; } = [];
    public string? Notes { get; set; }
    public string? ClosedByUserId { get; set; }
    public string? CloseId { get; set; }
    public decimal? ClosingFloat { get; set; }
}
