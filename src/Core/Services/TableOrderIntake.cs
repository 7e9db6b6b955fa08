using System.Globalization;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Regras puras do fluxo "Lançar pedido": identificar o que o caixa trouxe para editar e o que
/// está pendente de aceite, sem UI nem banco.
/// </summary>
public static class TableOrderIntake
{
    /// <summary>
    /// Case-insensitive matching lets the server's JSON property names bind regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions SelectionJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Pedidos do lançamento que o caixa ainda não reconheceu: enviados para este terminal, sem
    /// aceite e com id preenchido. <paramref name="alreadyHandled"/> aceita os ids ainda na fila,
    /// caso o pedido chegue mais de uma vez antes de o caixa agir sobre a notificação.
    /// </summary>
    public static List<TableOrderDto> SelectToAcknowledge(
        IEnumerable<TableTabDto> tabs, Guid terminalId, ISet<Guid> alreadyHandled)
    {
        // A null tab list yields an empty list rather than an exception.
        if (tabs is null) return [];

        return tabs.SelectMany(t => t.Orders)
            .Where(o => o.PosTerminalId == terminalId)
            .Where(o => !o.AcknowledgedAt.HasValue)
            .Where(o => o.IsSent)
            .Where(o => o.OrderId != Guid.Empty && !alreadyHandled.Contains(o.OrderId))
            .OrderBy(o => o.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Pedidos da mesa que entram na conta do caixa: os já enviados, em ordem de criação.
    /// </summary>
    public static List<TableOrderDto> BillableOrders(TableTabDto tab) =>
        tab.Orders
            .Where(o => o.IsSent)
            .OrderBy(o => o.CreatedAt)
            .ToList();

    public static List<Guid> BillableOrderIds(TableTabDto tab) =>
        BillableOrders(tab).Select(o => o.OrderId).ToList();

    /// <summary>
    /// Abaixo de líder, cancelar um pedido pede o PIN de um líder; líder e acima cancelam direto.
    /// </summary>
    public static bool CancelRequiresLeaderPin(UserRole role) =>
        role < UserRole.Leader;

    /// <summary>"MESA 5" — a origem do pedido que vai sair no papel da cozinha.</summary>
    public static string OriginLabel(int tableNumber) =>
        "MESA " + tableNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Monta o ticket de cozinha de um pedido da mesa.
    /// </summary>
    public static KitchenTicketData BuildTicket(TableOrderDto order, string storeName) => new()
    {
        StoreName = storeName ?? string.Empty,
        OrderNumber = ShortId(order.OrderId),
        OrderDate = (order.CreatedAt == default ? DateTime.UtcNow : order.CreatedAt).ToLocalTime(),
        OriginLabel = OriginLabel(order.TableNumber),
        Notes = NullIfBlank(order.Note),
        Items = order.Items.Select(BuildTicketItem).ToList()
    };

    /// <summary>8 caracteres do id do pedido — é o número que aparece na conta e na cozinha.</summary>
    public static string ShortId(Guid id) => id.ToString("N")[..8].ToUpperInvariant();

    private static KitchenTicketItem BuildTicketItem(TableOrderItemDto item)
    {
        var selection = ParseSelection(item.SelectionJson);

        // Sem JSON válido: só o que o servidor guardou como registro.
        if (selection is null)
        {
            return new KitchenTicketItem
            {
                ProductName = item.ProductName,
                Quantity = item.Quantity,
                VariationText = NullIfBlank(item.Summary),
                Note = NullIfBlank(item.Note)
            };
        }

        return new KitchenTicketItem
        {
            ProductName = item.ProductName,
            Quantity = item.Quantity,
            VariationText = NullIfBlank(selection.Variation?.VariationValue),
            Addons = DescribeAddons(selection.Addons),
            ComboComponents = selection.ComboComponents is { Count: > 0 }
                ? selection.ComboComponents.Select(DescribeComponent).ToList()
                : null,
            Note = NullIfBlank(item.Note)
        };
    }

    private static string DescribeAddon(string name, int quantity) =>
        quantity > 1 ? quantity.ToString(CultureInfo.InvariantCulture) + "x " + name : name;

    /// <summary>
    /// The addons ordered with a quantity above zero, as the cart keeps them; null when none is.
    /// </summary>
    private static List<string>? DescribeAddons(List<MenuAddonSelectionDto>? addons)
    {
        var described = addons?.Where(a => a.Quantity > 0).Select(a => DescribeAddon(a.Name, a.Quantity)).ToList();
        return described is { Count: > 0 } ? described : null;
    }

    private static string DescribeComponent(TableComboComponentSelectionDto component)
    {
        var name = string.IsNullOrWhiteSpace(component.ComponentName) ? "Item do combo" : component.ComponentName;
        // The same Nx prefix is used as for addons. A blank component name is replaced with a
        // generic label.
        var label = component.Quantity > 1
            ? component.Quantity.ToString(CultureInfo.InvariantCulture) + "x " + name
            : name;

        if (!string.IsNullOrWhiteSpace(component.Variation?.VariationValue))
        {
            label = $"{label} ({component.Variation.VariationValue})";
        }

        if (DescribeAddons(component.Addons) is { } addons)
        {
            // For example, the result reads "2x Burger (Large): Bacon, 2x Cheese".
            label = $"{label}: {string.Join(", ", addons)}";
        }

        return label;
    }

    /// <summary>
    /// Ids que a reconstituição do carrinho vai precisar no catálogo do terminal — o próprio
    /// produto e, num combo, seus componentes.
    /// </summary>
    public static HashSet<Guid> ProductIdsToLoad(IEnumerable<TableOrderDto> orders)
    {
        var ids = new HashSet<Guid>();
        foreach (var item in orders.SelectMany(o => o.Items))
        {
            ids.Add(item.ProductId);

            var selection = ParseSelection(item.SelectionJson);
            // Without a valid selection only the item's own ProductId is loaded, and no combo
            // components are loaded.
            if (selection is null) continue;

            ids.Add(selection.ProductId);
            foreach (var comp in selection.ComboComponents ?? new List<TableComboComponentSelectionDto>())
            {
                ids.Add(comp.FinishedProductId);
            }
        }
        // Empty ids come from missing fields, so they are removed to avoid asking the catalogue
        // for them.
        ids.Remove(Guid.Empty);
        return ids;
    }

    /// <summary>
    /// Recalcula no terminal atual os itens do carrinho a partir dos pedidos da mesa, sempre pelo
    /// preço de catálogo. O que não foi possível montar volta em Missing para o caixa.
    /// </summary>
    public static TableCartResult BuildCart(
        IEnumerable<TableOrderDto> orders, IReadOnlyDictionary<Guid, ProductDetailDto> catalog)
    {
        var result = new TableCartResult();
        foreach (var order in orders)
        {
            // The order id is recorded even when every item in the order goes to Missing.
            // TotalDiffersFromTab uses this list to decide which orders to compare.
            result.OrderIds.Add(order.OrderId);
            foreach (var item in order.Items)
            {
                var cartItem = BuildLine(item, catalog);
                if (cartItem is null)
                {
                    result.Missing.Add(item.ProductName);
                    continue;
                }

                result.Items.Add(cartItem);
            }
        }

        return result;
    }

    /// <summary>
    /// Monta a linha do carrinho de um item pedido pela mesa a partir do catálogo local, na
    /// mesma forma do carrinho do delivery: preço de catálogo isolado (base, ajuste e adicionais)
    /// e, num combo, componentes já resolvidos. Produto fora do catálogo ou variação que não
    /// existe neste terminal volta nulo.
    /// </summary>
    private static CartItemDto? BuildLine(
        TableOrderItemDto item, IReadOnlyDictionary<Guid, ProductDetailDto> catalog)
    {
        var selection = ParseSelection(item.SelectionJson);
        // The product id in the selection JSON wins over the item's own id, so a combo or variant
        // is resolved as the server recorded it. An empty or missing selection id falls back to
        // item.ProductId.
        var productId = selection?.ProductId is { } sid && sid != Guid.Empty
            ? sid : item.ProductId;

        if (!catalog.TryGetValue(productId, out var product)) return null;

        // A quantidade que conta é a do selection; o campo do pedido é o registro para
        // recibo/fiscal e continua igual a ele em todo pedido bem formado.
        var quantity = selection?.Quantity > 0 ? selection.Quantity : item.Quantity;
        // A quantity that is zero or negative on both the selection and the item still produces
        // one unit, so the line never drops out of the cart.
        if (quantity <= 0) quantity = 1;

        if (product.IsCombo)
        {
            return BuildComboLine(product, selection, quantity, catalog);
        }

        RecipeVariationDto? variation = null;
        if (selection?.Variation is { VariationId: var variationId } && variationId != Guid.Empty)
        {
            variation = product.RecipeVariations.FirstOrDefault(v => v.Id == variationId);
            // A variation id that this terminal's catalogue does not know fails the whole line.
            // The caller then lists the item in Missing instead of billing it at the base price.
            if (variation is null) return null;
        }

        var addons = ResolveAddons(product, selection?.Addons);
        // Each addon price is multiplied by its quantity. For example, 2 × 1.50 plus 1 × 3.00
        // makes AddonsPrice 6.00, which is added to the base price and the variation adjustment.
        var addonsPrice = addons.Sum(a => a.Addon.AdditionalPrice * a.Quantity);
        var variationAdjustment = variation?.PriceAdjustment ?? 0m;

        return new CartItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ProductType = product.ProductType,
            BasePrice = product.Price,
            VariationPriceAdjustment = variationAdjustment,
            AddonsPrice = addonsPrice,
            UnitPrice = product.Price + variationAdjustment + addonsPrice,
            VariationId = variation?.Id,
            VariationText = product.VariationTextFor(variation),
            SelectedAddons = addons,
            IsTakeaway = false,
            PackagingAnswered = true,
            Quantity = quantity
        };
    }

    /// <summary>
    /// Combo pedido na mesa: cada componente vai pelo preço de catálogo resolvido neste
    /// terminal (variação e adicionais). Componente fora do catálogo entra com o nome do
    /// combo e sem adicionais.
    /// </summary>
    private static CartItemDto? BuildComboLine(
        ProductDetailDto combo,
        TableItemSelectionDto? selection,
        int quantity,
        IReadOnlyDictionary<Guid, ProductDetailDto> catalog)
    {
        // Duplicate entries for the same ComboItemId keep only the first one. This keeps
        // ToDictionary from throwing on repeated keys.
        var selectedByItem = (selection?.ComboComponents ?? new List<TableComboComponentSelectionDto>())
            .GroupBy(c => c.ComboItemId)
            .ToDictionary(g => g.Key, g => g.First());

        var components = new List<ComboComponentSelection>();
        // Components follow the combo's SortOrder in the local catalogue, not the order sent by
        // the table. Combo items the table never chose still get a line built from catalogue
        // defaults.
        foreach (var comboItem in combo.ComboItems.OrderBy(c => c.SortOrder))
        {
            // A component missing from the catalogue is not an error here. Its name falls back to
            // comboItem.ProductName, and it gets no variation and no addons.
            catalog.TryGetValue(comboItem.ProductId, out var component);

            selectedByItem.TryGetValue(comboItem.Id, out var selected);
            var fixedVariation = !comboItem.AllowVariationChoice;
            RecipeVariationDto? selectedVariation = null;
            // When the combo does not allow a variation choice, the catalogue's fixed VariationId
            // applies and anything the table sent is ignored.
            var selectedVariationId = fixedVariation
                ? comboItem.VariationId
                : selected?.Variation?.VariationId;
            if (selectedVariationId is { } vid && vid != Guid.Empty)
            {
                selectedVariation = component?.RecipeVariations.FirstOrDefault(v => v.Id == vid);
            }

            components.Add(new ComboComponentSelection
            {
                ComboItemId = comboItem.Id,
                ComponentProductId = comboItem.ProductId,
                ProductName = component?.Name ?? comboItem.ProductName,
                Quantity = Math.Max(1, (int)comboItem.Quantity),
                SelectedVariation = selectedVariation,
                VariationIsFixed = fixedVariation && selectedVariation is not null,
                BaseVariationName = component?.BaseVariationName,
                SelectedAddons = component is null
                    ? new List<SelectedAddonItem>()
                    : ResolveAddons(component, selected?.Addons)
            });
        }

        // Each component's PriceContribution is summed, and that sum goes both into AddonsPrice
        // and on top of the combo base price. For example, a base of 30.00 with contributions 2.00
        // and 3.50 gives a UnitPrice of 35.50.
        var componentsTotal = components.Sum(c => c.PriceContribution);
        return new CartItemDto
        {
            ProductId = combo.Id,
            ProductName = combo.Name,
            ProductSku = combo.Sku,
            ProductType = combo.ProductType,
            BasePrice = combo.Price,
            UnitPrice = combo.Price + componentsTotal,
            VariationPriceAdjustment = 0m,
            AddonsPrice = componentsTotal,
            ComboComponents = components,
            IsTakeaway = false,
            PackagingAnswered = true,
            Quantity = quantity
        };
    }

    /// <summary>
    /// Resolve os adicionais da mesa contra o produto do catálogo local (o por pedido e o de
    /// componente de combo, mesma regra): quantidades zeradas são descartadas; adicional que
    /// não está no catálogo segue com o nome e o preço do pedido.
    /// </summary>
    private static List<SelectedAddonItem> ResolveAddons(
        ProductDetailDto product, List<MenuAddonSelectionDto>? addons)
    {
        var selected = new List<SelectedAddonItem>();

        foreach (var addon in addons ?? new List<MenuAddonSelectionDto>())
        {
            // Addons with zero or negative quantity are dropped, so they never appear on the line
            // or in the price.
            if (addon.Quantity <= 0) continue;

            var catalogAddon = product.ProductAddons.FirstOrDefault(a => a.AddonProductId == addon.AddonId);
            selected.Add(new SelectedAddonItem
            {
                Addon = catalogAddon ?? new ProductAddonDto
                {
                    AddonProductId = addon.AddonId,
                    AddonProductName = addon.Name,
                    AdditionalPrice = addon.EffectivePrice,
                    InclusionType = addon.InclusionType
                },
                Quantity = addon.Quantity
            });
        }

        return selected;
    }

    /// <summary>
    /// Lê o JSON gravado no servidor. Formato inválido ou vazio vira null — o chamador
    /// segue pelo caminho do registro (textos), nunca quebra o fluxo por causa de um pedido.
    /// </summary>
    public static TableItemSelectionDto? ParseSelection(string? selectionJson)
    {
        if (string.IsNullOrWhiteSpace(selectionJson)) return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<TableItemSelectionDto>(selectionJson, SelectionJsonOptions);
            // A selection with an empty ProductId is treated like invalid JSON. Callers then use
            // the item's recorded text and ids.
            return parsed is null || parsed.ProductId == Guid.Empty ? null : parsed;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Reconstitui o carrinho com os itens da mesa: os itens vindos da mesa saem e são
    /// substituídos pelos reconstruídos. Itens lançados no caixa continuam intactos.
    /// </summary>
    public static List<CartItemDto> RebuildTableTabItems(
        IEnumerable<CartItemDto> current, IEnumerable<CartItemDto> rebuilt)
    {
        // Every item that came from a table is replaced, so rebuilding twice does not duplicate
        // lines. Items entered at the terminal keep their position ahead of the table items.
        var result = current.Where(i => !i.FromTableOrder).ToList();
        foreach (var item in rebuilt)
        {
            // The flag is set here so that IsMergeable keeps these lines apart from terminal
            // items.
            item.FromTableOrder = true;
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Só item lançado no próprio caixa pode ser mesclado; item vindo da mesa não.
    /// </summary>
    public static bool IsMergeable(CartItemDto item) => !item.FromTableOrder;

    /// <summary>
    /// Compara o total do carrinho com o que está nos pedidos. Serve para aviso: diferença
    /// de um centavo ou mais conta como divergente.
    /// </summary>
    public static bool TotalDiffersFromTab(TableCartResult cart, IEnumerable<TableOrderDto> orders)
    {
        var cartTotal = cart.Items.Sum(i => i.UnitPrice * i.Quantity);
        // Only orders whose ids went into the cart are summed. Orders passed in but not part of
        // the cart do not count.
        var ordersTotal = orders.Where(o => cart.OrderIds.Contains(o.OrderId)).Sum(o => o.ItemsTotal);
        // A difference of exactly 0.01 counts as divergent, while 0.009 does not.
        return Math.Abs(cartTotal - ordersTotal) >= 0.01m;
    }
}
