/*
 * Carries one recorded cash movement on a register: its amount, type and reason, who performed it,
 * and whether a leader PIN authorized it. All ids travel as strings.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class CashMovementRecordedEventPayload
{
    public string CashMovementId { get; set; } = string.Empty;
    public string CashRegisterId { get; set; } = string.Empty;
    public string? PosTerminalId { get; set; }
    /// <summary>Nome de <c>CashMovementType</c> (Withdrawal, Supply).</summary>
    public string Type { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public string PerformedByUserId { get; set; } = string.Empty;
    public bool AuthorizedByLeaderPin { get; set; }
    public DateTime OccurredAt { get; set; }
}
