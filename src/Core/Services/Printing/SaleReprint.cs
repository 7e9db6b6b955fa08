using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Reimpressão de tickets de cozinha / comprovante a partir do payload JSON do
/// <c>OrderCreatedEventPayload</c> persistido em <c>LocalEvents</c>.
/// Centraliza a extração dos campos (número curto, preço, variação, add-ons, combo)
/// para que o caixa (<c>POSMainViewModel.ProcessOrderCreatedEvent</c>) e a
/// reimpressão manual (<c>SalesHistoryViewModel</c>) produzam tickets idênticos.
/// Os builders já prontos (<c>KitchenTicketBuilder</c>, <c>SalesReceiptBuilder</c>)
/// permanecem como estão — só o "montagem do modelo" fica aqui.
/// </summary>
public static class SaleReprint
{
    /// <summary>First 8 chars of the order id, uppercased — same label used by the
    /// original print and by the operator when looking up an order.</summary>
    public static string OrderNumber(string orderId) =>
        (orderId.Length > 8 ? orderId[..8] : orderId).ToUpperInvariant();

    /// <summary>
    /// Monta o ticket de cozinha a partir do payload persistido. <paramref name="catalog"/>
    /// resolve o produto (combo) pelo <c>FinishedProductId</c> — quem fornece é a VM, que
    /// tem o repositório de produtos à mão.
    /// </summary>
    public static KitchenTicketData BuildKitchenTicket(
        OrderCreatedEventPayload payload,
        string orderId,
        DateTime orderDate,
        string storeName,
        Func<Guid, ProductDetailDto?> catalog) =>
        new()
        {
            StoreName = storeName,
            OrderNumber = OrderNumber(orderId),
            OrderDate = orderDate,
            Items = payload.Order.OrderItems.Select(i => new KitchenTicketItem
            {
                ProductName = i.ProductName,
                Quantity = i.Quantity,
                VariationText = VariationText(i, catalog),
                Addons = AddonNames(i.Addons),
                ComboComponents = i.ComboComponents is { Count: > 0 }
                    ? i.ComboComponents.Select(c => ComboSummary(c, catalog)).ToList()
                    : null
            }).ToList()
        };

    /// <summary>
    /// Monta o comprovante de venda a partir do payload + pagamentos. O cabeçalho da loja
    /// (StoreName/Cnpj/IE/Address/CashierName) vem de fora porque depende de catálogos
    /// específicos de cada caller.
    /// </summary>
    public static SalesReceiptData BuildSalesReceipt(
        OrderCreatedEventPayload payload,
        string orderId,
        DateTime orderDate,
        SalesReceiptData header,
        IEnumerable<SalesReceiptPayment> payments,
        Func<Guid, ProductDetailDto?> catalog)
    {
        // Each receipt line is priced independently; the total is unit times quantity, so add-ons
        // and packaging charged per unit scale with the item quantity (unit 12.50, quantity 3
        // gives 37.50).
        List<SalesReceiptItem> items = payload.Order.OrderItems.Select(i =>
        {
            decimal unit = UnitPrice(i, catalog);
            return new SalesReceiptItem
            {
                ProductName = i.ProductName,
                Quantity = i.Quantity,
                UnitPrice = unit,
                TotalPrice = unit * i.Quantity,
                VariationText = VariationText(i, catalog),
                Addons = AddonNames(i.Addons)
            };
        }).ToList();

        // Materialised once because the payments are both summed for Total and stored on the
        // receipt; a lazy sequence would otherwise be enumerated twice.
        List<SalesReceiptPayment> paymentList = payments.ToList();

        // Total is the sum of the payments, not SubTotal plus DeliveryFee, so the reprint shows
        // what was actually paid even if the item prices rebuilt from the payload differ. Discount
        // is always zero here.
        return new SalesReceiptData
        {
            StoreName = header.StoreName,
            Cnpj = header.Cnpj,
            IE = header.IE,
            Address = header.Address,
            CashierName = header.CashierName,
            OrderNumber = OrderNumber(orderId),
            OrderDate = orderDate,
            Items = items,
            SubTotal = items.Sum(i => i.TotalPrice),
            DeliveryFee = payload.Order.DeliveryFee,
            TotalDiscount = 0m,
            Total = paymentList.Sum(p => p.Amount),
            Payments = paymentList
        };
    }

    /// <summary>
    /// Preço unitário do item: base + variação + add-ons + supplements dos
    /// componentes de combo + embalagens cobradas (match por ID com o catálogo).
    /// Mantém o total da reimpressão igual ao que o cliente pagou.
    /// </summary>
    internal static decimal UnitPrice(OrderItemData item, Func<Guid, ProductDetailDto?> catalog)
    {
        // Each add-on counts at least once even when its stored quantity is zero or negative, via
        // Math.Max in AddonsPrice.
        decimal unit = item.ProductBasePrice + (item.Variation?.PriceAdjustment ?? 0m) + AddonsPrice(item.Addons);

        if (item.ComboComponents is { Count: > 0 })
        {
            // Combo components add only their variation adjustments and add-ons; their own base
            // price is not charged, since the combo's base price already covers them.
            unit += item.ComboComponents.Sum(c => (c.Variation?.PriceAdjustment ?? 0m) + AddonsPrice(c.Addons));
        }

        if (item.SelectedPackagingIds is { Count: > 0 })
        {
            // Packaging charges are not stored in the payload, so they come from the current
            // catalog; if the product is no longer found, packaging adds nothing to the price.
            List<ProductPackagingDto>? packs = catalog(item.ProductId)?.ProductPackagings;
            if (packs != null)
            {
                // Matching by ID means a selected ID missing from the catalog is silently skipped,
                // and a duplicate ID in the selection is charged only once.
                unit += packs.Where(p => item.SelectedPackagingIds.Contains(p.Id)).Sum(p => p.ChargeAmount);
            }
        }

        return unit;
    }

    private static decimal AddonsPrice(List<AddonData>? addons) =>
        addons?.Sum(a => a.EffectivePrice * Math.Max(1, a.Quantity)) ?? 0m;

    /// <summary>
    /// Texto de variação do item para o ticket de cozinha e o comprovante.
    /// Usa a variação da linha quando presente e cai no catálogo pelo
    /// <c>VariantId</c> gravado na venda (ou na variação base sem ele).
    /// </summary>
    private static string? VariationText(OrderItemData item, Func<Guid, ProductDetailDto?> catalog)
    {
        // The variation stored on the line wins over the catalog, so a later rename in the catalog
        // does not change the reprinted text.
        if (item.Variation != null) return item.Variation.VariationValue;
        ProductDetailDto? product = catalog(item.ProductId);
        Guid variantId = item.VariantId ?? Guid.Empty;
        // Without a VariantId the base variation name is used; with one, a variant no longer in
        // the catalog yields null and no variation line is printed.
        return item.VariantId == null
            ? product?.BaseVariationName
            : product?.FindVariant(variantId)?.Label;
    }

    /// <summary>
    /// Returns null instead of an empty list so that builders can skip the add-on block entirely.
    /// </summary>
    private static List<string>? AddonNames(List<AddonData>? addons) =>
        addons is { Count: > 0 } ? addons.Select(a => AddonLabel(a.Name, a.Quantity)).ToList() : null;

    /// <summary>Add-on line of the kitchen ticket and receipt: "Bacon extra x2", or the name alone for one.</summary>
    public static string AddonLabel(string name, int quantity) => quantity > 1 ? $"{name} x{quantity}" : name;

    /// <summary>Linha de componente do combo: "[Qtd]x Nome (variação, +adicional)".</summary>
    private static string ComboSummary(ComboComponentData component, Func<Guid, ProductDetailDto?> catalog)
    {
        ProductDetailDto? product = catalog(component.FinishedProductId);

        var parts = new List<string>();
        if (component.Variation != null)
        {
            parts.Add(component.Variation.VariationValue);
        }
        else if (!string.IsNullOrWhiteSpace(product?.BaseVariationName))
        {
            parts.Add(product.BaseVariationName);
        }

        if (component.Addons != null)
        {
            // Add-ons with quantity 1 or less print without a count, for example "+Bacon", while
            // quantity 3 prints as "+Bacon x3".
            parts.AddRange(component.Addons.Select(a => a.Quantity > 1 ? $"+{a.Name} x{a.Quantity}" : $"+{a.Name}"));
        }

        string productName = product?.Name ?? "Item do combo";
        string line = component.Quantity > 1 ? $"{component.Quantity}x {productName}" : productName;
        // For example, "2x Refri (Lata, +Gelo)", or only "Refri" when there is neither a variation
        // nor any add-ons.
        return parts.Count > 0 ? $"{line} ({string.Join(", ", parts)})" : line;
    }
}
