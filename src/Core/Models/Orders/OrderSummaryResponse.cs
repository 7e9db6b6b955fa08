/*
 * Holds an order's status and any cancellation time and reason.
 */
namespace Brilalin.LordaZo.Core.Models.Orders;

public class OrderSummaryResponse
{
    public Guid OrderId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }

    /// <summary>
    /// Ignores case, so a Status of "cancelled" also counts.
    /// </summary>
    public bool IsCancelled =>
        string.Equals(Status, "Cancelled", StringComparison.OrdinalIgnoreCase);
}
