using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Detail DTO containing full product data including recipe components, variations, combo items, and addons.
/// </summary>
public class ProductDetailDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("Description")]
    public string? Description { get; set; }
    [JsonPropertyName("Price")]
    public decimal Price { get; set; }
    [JsonPropertyName("StoreId")]
    public Guid StoreId { get; set; }
    [JsonPropertyName("Sku")]
    public string Sku { get; set; } = string.Empty;
    [JsonPropertyName("Currency")]
    public string Currency { get; set; } = "BRL";
    [JsonPropertyName("IsActive")]
    public bool IsActive { get; set; }
    [JsonPropertyName("CreatedAt")]
    public DateTime CreatedAt { get; set; }
    [JsonPropertyName("UpdatedAt")]
    public DateTime UpdatedAt { get; set; }

    // Stock / Inventory fields
    [JsonPropertyName("StockQuantity")]
    public decimal? StockQuantity { get; set; }
    [JsonPropertyName("StockUnit")]
    public string? StockUnit { get; set; }
    [JsonPropertyName("MinimumStockLevel")]
    public decimal? MinimumStockLevel { get; set; }

    // Supply Product fields
    [JsonPropertyName("UnitCostAmount")]
    public decimal? UnitCostAmount { get; set; }
    [JsonPropertyName("UnitCostCurrency")]
    public string? UnitCostCurrency { get; set; }
    [JsonPropertyName("PackagePriceAmount")]
    public decimal? PackagePriceAmount { get; set; }
    [JsonPropertyName("PackagePriceCurrency")]
    public string? PackagePriceCurrency { get; set; }
    [JsonPropertyName("PackageQuantity")]
    public decimal? PackageQuantity { get; set; }

    [JsonPropertyName("ProductType")]
    public string ProductType { get; set; } = string.Empty;

    [JsonPropertyName("ImagePath")]
    public string? ImagePath { get; set; }

    [JsonPropertyName("PreparationInstructions")]
    public string? PreparationInstructions { get; set; }

    [JsonPropertyName("VariantAxes")]
    public List<ProductVariantAxisDto>? VariantAxes { get; set; }

    [JsonPropertyName("Variants")]
    public List<ProductVariantDto>? Variants { get; set; }

    /// <summary>
    /// True quando o produto usa a grade de variantes (Variants preenchidas).
    /// </summary>
    [JsonIgnore]
    public bool HasVariantGrid => Variants is { Count: > 0 };

    public ProductVariantDto? FindVariant(Guid? variantId)
    {
        // A null id means no variant was chosen, so null comes back without scanning Variants.
        if (variantId == null) return null;
        // Variants may be null when the product has no grid; an unknown id also yields null.
        return Variants?.FirstOrDefault(v => v.Id == variantId.Value);
    }

    [JsonPropertyName("Categories")]
    public List<ProductCategoryDto> Categories { get; set; } = new();
    [JsonPropertyName("RecipeComponents")]
    public List<RecipeComponentDto> RecipeComponents { get; set; } = new();
    [JsonPropertyName("RecipeVariations")]
    public List<RecipeVariationDto> RecipeVariations { get; set; } = new();
    [JsonPropertyName("ComboItems")]
    public List<ComboItemDto> ComboItems { get; set; } = new();
    [JsonPropertyName("ProductAddons")]
    public List<ProductAddonDto> ProductAddons { get; set; } = new();
    [JsonPropertyName("ProductPackagings")]
    public List<ProductPackagingDto> ProductPackagings { get; set; } = new();
    [JsonPropertyName("Barcodes")]
    public List<ProductBarcodeDto> Barcodes { get; set; } = new();

    // Menu / Delivery
    [JsonPropertyName("SaleFlowType")]
    public string? SaleFlowType { get; set; }
    [JsonPropertyName("WizardConfig")]
    public string? WizardConfig { get; set; }
    /// <summary>
    /// No JsonPropertyName here, so this binds by the serializer's naming policy, unlike the
    /// explicitly named properties around it.
    /// </summary>
    public decimal? DeliveryPrice { get; set; }
    public bool ShowOnMenu { get; set; }
    public DateTime? SoldOutUntil { get; set; }
    /// <summary>
    /// Compares against UtcNow, so SoldOutUntil must hold a UTC value; a local time would shift the
    /// sold-out window by the zone offset.
    /// </summary>
    public bool IsSoldOut => SoldOutUntil.HasValue && SoldOutUntil.Value > DateTime.UtcNow;

    // Base (padrão da receita) — grupo com nome próprio. Null = "Padrão".
    [JsonPropertyName("BaseVariationLabel")]
    public string? BaseVariationLabel { get; set; }

    // Displayable name do grupo base. Null se o override é vazio/whitespace →
    // callers usam BaseVariationDisplayName pra renderizar "Padrão" como fallback.
    [JsonIgnore]
    public string? BaseVariationName => NormalizeBaseVariationLabel(BaseVariationLabel);

    // Never-null version for UI binding: nome do grupo base com fallback "Padrão".
    [JsonIgnore]
    public string BaseVariationDisplayName => BaseVariationName ?? DefaultBaseVariationName;

    /// <summary>
    /// Fallback label for the base recipe when BaseVariationLabel is null, empty or whitespace.
    /// </summary>
    public const string DefaultBaseVariationName = "Padrão";

    /// <summary>
    /// String pra exibir uma variação: VariationValue da variação;
    /// quando a variação é null, o nome do grupo base (BaseVariationName).
    /// </summary>
    public string? VariationTextFor(RecipeVariationDto? variation)
        => variation == null ? BaseVariationName : variation.VariationValue;

    /// <summary>
    /// Trim-and-null-if-empty. Usado pela DTO, UI e qualquer callsite que compare labels.
    /// </summary>
    internal static string? NormalizeBaseVariationLabel(string? label)
        => string.IsNullOrWhiteSpace(label) ? null : label.Trim();

    /// <summary>
    /// Both the current and the legacy flow names count as step-by-step.
    /// </summary>
    [JsonIgnore]
    public bool IsStepByStepFlow => SaleFlowTypes.IsStepByStep(SaleFlowType);

    // Computed properties
    [JsonIgnore]
    public bool HasVariations => RecipeVariations.Any();
    [JsonIgnore]
    public bool HasAddons => ProductAddons.Any();
    [JsonIgnore]
    public bool HasPackagings => ProductPackagings.Any();
    [JsonIgnore]
    public bool IsCombo => ComboItems.Any();

    public decimal GetFinalPrice(Guid? variationId = null)
    {
        // An id that matches no variation falls through to the plain base price rather than
        // failing.
        if (variationId.HasValue)
        {
            var variation = RecipeVariations.FirstOrDefault(v => v.Id == variationId.Value);
            // Example: Price 12.00 with a variation adjusting -1.50 gives 10.50.
            if (variation != null)
                return Price + variation.PriceAdjustment;
        }
        return Price;
    }
}
