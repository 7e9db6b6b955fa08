/*
 * Holds the sale body of an OrderCreated event: Guid ids, flags such as EmitFiscalDocument, and
 * the item list. Each item copies the product's name, SKU, base price and type, and may add a
 * variation, addons, packaging, a variant and combo components.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

/// <summary>
/// Venda registrada no evento OrderCreated: loja, caixa, operador e os itens.
/// </summary>
public class OrderData
{
    public Guid StoreId { get; set; }
    public Guid CashRegisterId { get; set; }
    public Guid? PosTerminalId { get; set; }
    public Guid CashierId { get; set; }
    public bool EmitFiscalDocument { get; set; }
    public decimal DeliveryFee { get; set; }
    /// <summary>
    /// CustomerOrderId, TableTabId and TableOrderIds are nullable, so a sale with no customer order
    /// or table link leaves them null.
    /// </summary>
    public Guid? CustomerOrderId { get; set; }
    public Guid? TableTabId { get; set; }
    public List<Guid>? TableOrderIds { get; set; }
    public List<OrderItemData> OrderItems { get; set; } = [];
}

public class OrderItemData
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductSku { get; set; } = string.Empty;
    public decimal ProductBasePrice { get; set; }
    /// <summary>
    /// Defaults to BRL when the JSON omits it, because the initializer runs before deserialization
    /// fills the properties.
    /// </summary>
    public string ProductCurrency { get; set; } = "BRL";
    public string ProductType { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public VariationData? Variation { get; set; }
    public List<AddonData>? Addons { get; set; }
    public List<Guid>? SelectedPackagingIds { get; set; }
    public Guid? VariantId { get; set; }
    public List<ComboComponentData>? ComboComponents { get; set; }
}

public class AddonData
{
    public Guid AddonId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    public decimal EffectivePrice { get; set; }
    public string InclusionType { get; set; } = "Optional";
    public int Quantity { get; set; }
}
