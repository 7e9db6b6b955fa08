/*
 * Describes a placed order as returned to a caller: id, number, final amount, delivery fee,
 * courier payout, optional delivery order link and date, plus one entry per line. Each line nests
 * small snapshot types that hold names and quantities, with no ids, so a line's text is built from
 * copied names.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class OrderResultDto
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public List<OrderResultItemDto> OrderItems { get; set; } = new();
    public decimal FinalAmount { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal CourierPayout { get; set; }
    /// <summary>
    /// Nullable, since an order may have no delivery order behind it.
    /// </summary>
    public Guid? DeliveryOrderId { get; set; }
    public DateTime OrderDate { get; set; }
}

public class OrderResultItemDto
{
    /// <summary>
    /// Initialized to an empty snapshot, so it is not null unless a payload sets it to null.
    /// </summary>
    public OrderProductSnapshotDto ProductSnapshot { get; set; } = new();
    public int Quantity { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// This and the two lists below are nullable and start null; a line without a variation,
    /// add-ons or combo parts can leave them unset.
    /// </summary>
    public OrderVariationSnapshotDto? VariationSnapshot { get; set; }
    public List<OrderAddonSnapshotDto>? AddonSnapshots { get; set; }
    public List<OrderComboComponentDto>? ComboComponents { get; set; }
}

public class OrderProductSnapshotDto
{
    public string Name { get; set; } = string.Empty;

    // Base variation shown as a parenthetical after the name, e.g.
    // "2x Açaí com granola (300g)". Null for non-variable products and when
    // the only available variation is the default in-store one.
    public string? BaseVariationLabel { get; set; }
}

public class OrderVariationSnapshotDto
{
    public string VariationValue { get; set; } = string.Empty;
}

public class OrderAddonSnapshotDto
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
}

public class OrderComboComponentDto
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public OrderVariationSnapshotDto? Variation { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike the nullable add-on list on OrderResultItemDto.
    /// </summary>
    public List<OrderAddonSnapshotDto> Addons { get; set; } = new();
}
