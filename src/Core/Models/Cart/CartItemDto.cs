/*
 * Represents one observable cart line, built by static factories from a plain product, a
 * selection, a wizard result, a variant or a combo. Each factory folds variation adjustment, addon
 * totals, combo component costs and packaging charge into UnitPrice once, at construction.
 * Subtotal multiplies that stored UnitPrice by the observable Quantity. The display properties
 * (DisplayName, summaries and chip lists) are recomputed on every read from the stored lists and
 * flags. Changing pricing fields after construction raises no change notification; only Quantity
 * does.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Core.Models.Cart;

public partial class CartItemDto : ObservableObject
{
    /// <summary>
    /// The toolkit source generator turns this field into the public Quantity property, which
    /// raises PropertyChanged and calls the partial OnQuantityChanged hook below.
    /// </summary>
    [ObservableProperty]
    private int _quantity;

    // Product information
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductSku { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;

    // Pricing
    public decimal UnitPrice { get; set; }
    public decimal BasePrice { get; set; }
    public decimal VariationPriceAdjustment { get; set; }

    // Selected variation (ProductType=2)
    public Guid? VariationId { get; set; }
    public Guid? VariantId { get; set; }  // ProductVariant PK for ProductType=3
    public string? VariationText { get; set; }

    // Selected addons with quantities (ProductType=1)
    public List<SelectedAddonItem> SelectedAddons { get; set; } = new();

    // Packaging selecionada (lista de IDs)
    public List<Guid> SelectedPackagingIds { get; set; } = new();

    // Selected combo components (ProductType=4)
    public List<ComboComponentSelection> ComboComponents { get; set; } = new();

    // Indica se item é para viagem
    public bool IsTakeaway { get; set; }

    // Indica se a pergunta de embalagem foi respondida (mesmo que IsTakeaway = false)
    public bool PackagingAnswered { get; set; }

    // Total de adicionais
    public decimal AddonsPrice { get; set; }

    // Item vindo de comanda (nao abrir edicao ao clicar)
    public bool FromTableOrder { get; set; }

    // Calculated
    public decimal Subtotal => UnitPrice * Quantity;

    /// <summary>
    /// Subtotal is a computed property with no backing field, so bindings would keep the old total
    /// without this explicit notification. Example: UnitPrice 12.50 with Quantity going from 1 to 3
    /// refreshes Subtotal from 12.50 to 37.50.
    /// </summary>
    partial void OnQuantityChanged(int value) => OnPropertyChanged(nameof(Subtotal));

    // Display helpers
    public string AddonsSummary => SelectedAddons.Any()
        ? string.Join(", ", SelectedAddons.Select(a =>
            a.Quantity > 1 ? $"+{a.Addon.AddonProductName} x{a.Quantity}" : $"+{a.Addon.AddonProductName}"))
        : string.Empty;

    // Packaging display helper
    public string PackagingSummary => IsTakeaway ? "Para viagem" : string.Empty;

    // Chip visual
    public string PackChipText => PackagingAnswered
        ? (IsTakeaway ? "Levar" : "Comer aqui")
        : string.Empty;

    /// <summary>
    /// Any line that has combo components is locked, whatever its ProductType.
    /// </summary>
    public bool CanEdit => !ComboComponents.Any(); // Cannot edit configured combos

    // Chips visuais separados em duas linhas
    public bool HasTopChips => !string.IsNullOrEmpty(VariationText) || !string.IsNullOrEmpty(PackChipText);

    /// <summary>
    /// Drives the second chip row, which holds addon and combo chips, while HasTopChips covers
    /// variation and eat-in/takeaway.
    /// </summary>
    public bool HasDetailChips => SelectedAddons.Any() || ComboComponents.Any();

    /// <summary>
    /// Lazily projected, so a new chip set is built on each enumeration. Example: an addon at 2.00
    /// with quantity 2 gives line total 4.00, text with ×2, and a price formatted with N2 under the
    /// current culture. A zero-priced addon gets empty PriceText and IsPaid false.
    /// </summary>
    public IEnumerable<CartAddonChip> AddonChips => SelectedAddons.Select(a =>
    {
        var lineTotal = a.Addon.AdditionalPrice * a.Quantity;
        return new CartAddonChip
        {
            Text = a.Quantity > 1
                ? $"{a.Addon.AddonProductName} ×{a.Quantity}"
                : a.Addon.AddonProductName,
            PriceText = lineTotal > 0 ? $"+R$ {lineTotal:N2}" : string.Empty,
            IsPaid = lineTotal > 0
        };
    });

    /// <summary>
    /// Combo chips never show a price, because component costs are already folded into AddonsPrice
    /// and UnitPrice by FromCombo.
    /// </summary>
    public IEnumerable<CartAddonChip> ComboChips => ComboComponents.Select(c => new CartAddonChip
    {
        Text = c.Summary,
        PriceText = string.Empty,
        IsPaid = false
    });

    /// <summary>
    /// Empty for non-combo lines, which lets DisplayName skip the colon suffix.
    /// </summary>
    public string ComboSummary => ComboComponents.Any()
        ? string.Join(" • ", ComboComponents.Select(c => c.Summary))
        : string.Empty;

    public string DisplayName
    {
        get
        {
            // Parts are appended in a fixed order: name, then " - variation", then " (addons)",
            // then ": combo", then " [Para viagem]". Example: a burger with variation Duplo, two
            // Bacon and takeaway yields "Burger - Duplo (+Bacon x2) [Para viagem]".
            var name = string.IsNullOrEmpty(VariationText)
                ? ProductName
                : $"{ProductName} - {VariationText}";

            if (!string.IsNullOrEmpty(AddonsSummary))
                name += $" ({AddonsSummary})";

            if (!string.IsNullOrEmpty(ComboSummary))
                name += $": {ComboSummary}";

            // Adiciona packaging
            if (!string.IsNullOrEmpty(PackagingSummary))
                name += $" [{PackagingSummary}]";

            return name;
        }
    }

    // ========== FACTORY METHODS ==========

    public static CartItemDto FromProduct(ProductDto product, int quantity = 1)
    {
        // UnitPrice and BasePrice both come from PriceAmount, with no addons or packaging.
        // VariationText still takes the base variation name even though VariationId stays null,
        // and PackagingAnswered stays false.
        return new CartItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ProductType = product.ProductType,
            UnitPrice = product.PriceAmount,
            BasePrice = product.PriceAmount,
            VariationPriceAdjustment = 0,
            Quantity = quantity,
            VariationId = null, // No variation for regular products
            VariationText = product.BaseVariationName
        };
    }

    /// <summary>
    /// The unit price is taken as computed by the selection, while BasePrice uses Product.Price.
    /// The adjustment falls back to 0 when no variation was chosen.
    /// </summary>
    public static CartItemDto FromProductSelection(ProductSelectionResult selection, int quantity = 1)
    {
        return new CartItemDto
        {
            ProductId = selection.Product.Id,
            ProductName = selection.Product.Name,
            ProductSku = selection.Product.Sku,
            ProductType = selection.Product.ProductType,
            UnitPrice = selection.FinalPrice,
            BasePrice = selection.Product.Price,
            VariationPriceAdjustment = selection.SelectedVariation?.PriceAdjustment ?? 0,
            Quantity = quantity,
            VariationId = selection.SelectedVariation?.Id,
            VariationText = selection.Product.VariationTextFor(selection.SelectedVariation)
        };
    }

    public static CartItemDto FromProductDetail(
        ProductDetailDto product,
        RecipeVariationDto? variation = null,
        int quantity = 1)
    {
        // Example: Price 20.00 and a variation with PriceAdjustment 3.00 give UnitPrice 23.00,
        // BasePrice 20.00 and adjustment 3.00. A null variation gives 20.00 and 0.
        var variationAdjustment = variation?.PriceAdjustment ?? 0;
        return new CartItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ProductType = product.ProductType,
            UnitPrice = product.Price + variationAdjustment,
            BasePrice = product.Price,
            VariationPriceAdjustment = variationAdjustment,
            Quantity = quantity,
            VariationId = variation?.Id,
            VariationText = product.VariationTextFor(variation)
        };
    }

    public static CartItemDto FromProductDetailWithAddons(
        ProductDetailDto product,
        RecipeVariationDto? variation,
        AddonSelectionResult addonResult,
        PackagingSelectionResult? packagingResult = null,
        int quantity = 1)
    {
        // A null addonResult or packagingResult falls back to an empty list or 0. Example: price
        // 20.00, variation +3.00, addons 2.00×2 and 1.50×1 (total 5.50), packaging 1.00 gives
        // UnitPrice 29.50. IsTakeaway and PackagingAnswered are not set here, so both stay false.
        // SelectedAddons holds the same list instance as the addon result.
        var variationAdjustment = variation?.PriceAdjustment ?? 0;
        var addons = addonResult?.SelectedAddons ?? new List<SelectedAddonItem>();
        var addonsTotal = addons.Sum(a => a.Addon.AdditionalPrice * a.Quantity);
        var packagingCharge = packagingResult?.TotalCharge ?? 0;
        var packagingIds = packagingResult?.SelectedPackagings.Select(p => p.Id).ToList() ?? new List<Guid>();

        return new CartItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ProductType = product.ProductType,
            UnitPrice = product.Price + variationAdjustment + addonsTotal + packagingCharge,
            BasePrice = product.Price,
            VariationPriceAdjustment = variationAdjustment,
            AddonsPrice = addonsTotal,
            SelectedAddons = addons,
            SelectedPackagingIds = packagingIds,
            Quantity = quantity,
            VariationId = variation?.Id,
            VariationText = product.VariationTextFor(variation)
        };
    }

    public static CartItemDto FromProductWizardResult(
        ProductWizardResult wizardResult,
        int quantity = 1)
    {
        var variation = wizardResult.SelectedVariation;
        var variant = wizardResult.SelectedVariant;
        var variationAdjustment = variation?.PriceAdjustment ?? 0;
        var addonsTotal = wizardResult.TotalAddonsPrice;
        var packagingCharge = wizardResult.TotalPackagingCharge;
        var packagingIds = wizardResult.SelectedPackagings.Select(p => p.Id).ToList();
        // When a variant is selected, its price replaces the product price as the base, and any
        // variation adjustment is still added on top. The variant label also wins over the
        // variation text. PackagingAnswered is always true, because the wizard always asks the
        // packaging question.
        var basePrice = variant?.Price ?? wizardResult.Product.Price;

        return new CartItemDto
        {
            ProductId = wizardResult.Product.Id,
            ProductName = wizardResult.Product.Name,
            ProductSku = wizardResult.Product.Sku,
            ProductType = wizardResult.Product.ProductType,
            UnitPrice = basePrice + variationAdjustment + addonsTotal + packagingCharge,
            BasePrice = basePrice,
            VariationPriceAdjustment = variationAdjustment,
            AddonsPrice = addonsTotal,
            SelectedAddons = wizardResult.SelectedAddons,
            SelectedPackagingIds = packagingIds,
            IsTakeaway = wizardResult.IsTakeaway,
            PackagingAnswered = true,
            Quantity = quantity,
            VariationId = variation?.Id,
            VariantId = variant?.Id,
            VariationText = variant?.Label ?? wizardResult.Product.VariationTextFor(variation)
        };
    }

    /// <summary>
    /// Only VariantId is set and VariationId stays null. UnitPrice and BasePrice are both the
    /// variant price, with no adjustment.
    /// </summary>
    public static CartItemDto FromVariant(
        ProductDetailDto product,
        ProductVariantDto variant,
        int quantity = 1)
    {
        return new CartItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ProductType = product.ProductType,
            UnitPrice = variant.Price,
            BasePrice = variant.Price,
            VariationPriceAdjustment = 0,
            Quantity = quantity,
            VariantId = variant.Id,
            VariationText = variant.Label
        };
    }

    public static CartItemDto FromCombo(
        ProductDetailDto combo,
        List<ComboComponentSelection> components,
        ProductWizardResult? packagingResult = null,
        int quantity = 1)
    {
        // Component contributions are summed and stored in AddonsPrice, so the combo reuses the
        // addon total field. Example: combo price 30.00, contributions 0 and 4.00, packaging 1.00
        // gives UnitPrice 35.00. VariationText is left null, so DisplayName relies on
        // ComboSummary. Without a packagingResult, IsTakeaway and PackagingAnswered are both
        // false.
        var componentsCost = components.Sum(c => c.PriceContribution);

        // Calcula packaging
        var packagingCharge = packagingResult?.TotalPackagingCharge ?? 0;
        var packagingIds = packagingResult?.SelectedPackagings.Select(p => p.Id).ToList() ?? new List<Guid>();

        return new CartItemDto
        {
            ProductId = combo.Id,
            ProductName = combo.Name,
            ProductSku = combo.Sku,
            ProductType = combo.ProductType,
            BasePrice = combo.Price,
            UnitPrice = combo.Price + componentsCost + packagingCharge,
            VariationPriceAdjustment = 0,
            AddonsPrice = componentsCost,
            ComboComponents = components,
            SelectedPackagingIds = packagingIds,
            IsTakeaway = packagingResult?.IsTakeaway ?? false,
            PackagingAnswered = packagingResult != null,  // ⭐ Marca que usuário foi perguntado
            Quantity = quantity
        };
    }
}

/// <summary>
/// Display model for one chip. AddonChips fills all three fields, while ComboChips fills only the
/// text.
/// </summary>
public class CartAddonChip
{
    public string Text { get; set; } = string.Empty;   // "Bacon" or "Bacon ×2"
    public string PriceText { get; set; } = string.Empty; // "+R$ 2,00" or empty if free
    public bool IsPaid { get; set; }                    // true if extra charge
}
