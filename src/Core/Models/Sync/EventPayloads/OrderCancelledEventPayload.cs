/*
 * Carries an order cancellation. SyncReconciliation fills only OrderId, Reason and CancelledAt, so
 * its events keep an empty CancelledById and the default StockPolicy.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class OrderCancelledEventPayload
{
    public string OrderId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string CancelledById { get; set; } = string.Empty;
    public DateTime CancelledAt { get; set; }
    /// <summary>"ReturnToStock" ou "KeepConsumed".</summary>
    public string StockPolicy { get; set; } = "ReturnToStock";
}
