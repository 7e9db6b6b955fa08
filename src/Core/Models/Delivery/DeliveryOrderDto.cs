using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// Mirrors the channel's order as received. The money fields are shown as they came and are not
/// recomputed here.
/// </summary>
public class DeliveryOrderDto
{
    // Canonical order (kitchen ticket).
    public Guid DeliveryOrderId { get; set; }
    public Guid StoreId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string? ExternalOrderId { get; set; }
    public string DisplayId { get; set; } = string.Empty;
    public int QueueNumber { get; set; }
    public string Status { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Timing { get; set; } = string.Empty;
    public DateTime? ScheduledFor { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string? DeliveryAddress { get; set; }
    public string? DeliveryObservations { get; set; }
    public string? Notes { get; set; }

    // Prices: decided and settled by the channel, never recalculated.
    public decimal ItemsTotal { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal CourierPayout { get; set; }
    public decimal ChannelSponsoredDiscount { get; set; }
    public decimal StoreSponsoredDiscount { get; set; }
    /// <summary>
    /// Taken from the channel as is; it need not equal ItemsTotal plus DeliveryFee minus the
    /// discounts, so do not derive it.
    /// </summary>
    public decimal GrandTotal { get; set; }

    public string LogisticsMode { get; set; } = string.Empty;
    /// <summary>
    /// Flags items the channel sent that have no matching product in the store's menu.
    /// </summary>
    public bool HasUnmappedItems { get; set; }

    // Meios de pagamento, espelhados do canal (iFood) ou do pedido (proprio).
    public List<DeliveryOrderPaymentDto> Payments { get; set; } = [];

    // Where the order stands.
    public Guid? AcceptedByUserId { get; set; }
    public string? AcceptedVia { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? RejectionReason { get; set; }
    public string? CancellationReason { get; set; }

    // The operational bridge.
    public Guid? OrderId { get; set; }
    public DateTime CreatedAt { get; set; }

    // Display label for Status. Computed, not serialized, so old builds
    // reading the feed are unaffected.
    [JsonIgnore]
    public string StatusLabel => DeliveryOrderStatusLabels.For(Status);

    // Undone orders (cancelled or rejected) carry a banner on the ticket.
    [JsonIgnore]
    public bool IsUndone => Status is "Cancelled" or "Rejected";

    // Snapshot of the items: product, variations, add-ons and why.
    public List<CustomerOrderItemDto> Items { get; set; } = new();
}
