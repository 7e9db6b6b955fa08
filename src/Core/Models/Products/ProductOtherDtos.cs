using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Category assigned to a product, used in ProductDetailDto.
/// </summary>
public class ProductCategoryDto
{
    [JsonPropertyName("CategoryId")]
    public Guid CategoryId { get; set; }
    [JsonPropertyName("CategoryName")]
    public string CategoryName { get; set; } = string.Empty;
}

/// <summary>
/// Barcode assignment linking a barcode code to a product (and optionally a variation or variant).
/// </summary>
public class ProductBarcodeDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("VariationId")]
    public Guid? VariationId { get; set; }
    [JsonPropertyName("VariantId")]
    public Guid? VariantId { get; set; }
    [JsonPropertyName("Code")]
    public string Code { get; set; } = string.Empty;
    [JsonPropertyName("IsPrimary")]
    public bool IsPrimary { get; set; }
}

/// <summary>
/// Recipe component linking a supply product to this product with a quantity.
/// </summary>
public class RecipeComponentDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("SupplyProductId")]
    public Guid SupplyProductId { get; set; }
    [JsonPropertyName("SupplyProductName")]
    public string SupplyProductName { get; set; } = string.Empty;
    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }
    [JsonPropertyName("Unit")]
    public string Unit { get; set; } = string.Empty;
    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }

    [JsonIgnore]
    public string DisplayText => $"{Quantity}{Unit} {SupplyProductName}";
}

/// <summary>
/// Variation option with price adjustment and variation components.
/// </summary>
public class RecipeVariationDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("VariationType")]
    public string VariationType { get; set; } = string.Empty;
    [JsonPropertyName("VariationValue")]
    public string VariationValue { get; set; } = string.Empty;
    [JsonPropertyName("PriceAdjustment")]
    public decimal PriceAdjustment { get; set; }
    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }
    [JsonPropertyName("VariationComponents")]
    public List<VariationComponentDto> VariationComponents { get; set; } = new();

    [JsonIgnore]
    public string DisplayText
    {
        get
        {
            // N2 formats with the current culture, so the separator follows the machine's locale.
            // Example: -1.5 renders "-R$ 1.50" or "-R$ 1,50".
            var adj = PriceAdjustment >= 0 ? $"+R$ {PriceAdjustment:N2}" : $"-R$ {Math.Abs(PriceAdjustment):N2}";
            // A zero adjustment shows the bare value with no price suffix.
            return PriceAdjustment != 0 ? $"{VariationValue} ({adj})" : VariationValue;
        }
    }

    [JsonIgnore]
    public string FullDescription => $"{VariationType}: {VariationValue}";
}

/// <summary>
/// Ingredient component for a recipe variation.
/// </summary>
public class VariationComponentDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("SupplyProductId")]
    public Guid SupplyProductId { get; set; }
    [JsonPropertyName("SupplyProductName")]
    public string SupplyProductName { get; set; } = string.Empty;
    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }
    [JsonPropertyName("Unit")]
    public string Unit { get; set; } = string.Empty;
    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }

    [JsonIgnore]
    public string DisplayText => $"{Quantity}{Unit} {SupplyProductName}";
}

/// <summary>
/// Addon/extra available for a product.
/// </summary>
public class ProductAddonDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    /// <summary>
    /// C# name differs from the JSON field "AddonId"; rename only the C# side.
    /// </summary>
    [JsonPropertyName("AddonId")]
    public Guid AddonProductId { get; set; }
    [JsonPropertyName("AddonName")]
    public string AddonProductName { get; set; } = string.Empty;
    /// <summary>
    /// Bound from "BasePrice" in JSON.
    /// </summary>
    [JsonPropertyName("BasePrice")]
    public decimal AdditionalPrice { get; set; }
    [JsonPropertyName("MinimumQuantity")]
    public int? MinimumQuantity { get; set; }
    [JsonPropertyName("MaximumQuantity")]
    public int? MaximumQuantity { get; set; }
    [JsonPropertyName("DefaultQuantity")]
    public int? DefaultQuantity { get; set; }
    /// <summary>Automatic | Required | Optional</summary>
    [JsonPropertyName("InclusionType")]
    public string? InclusionType { get; set; }

    [JsonIgnore]
    public int MinQuantity => MinimumQuantity ?? 0;
    /// <summary>
    /// Unset maximum means the addon can be taken at most once.
    /// </summary>
    [JsonIgnore]
    public int MaxQuantity => MaximumQuantity ?? 1;
    /// <summary>True when a positive DefaultQuantity is configured.</summary>
    [JsonIgnore]
    public bool HasDefault => DefaultQuantity.HasValue && DefaultQuantity.Value > 0;
    /// <summary>Initial quantity: the larger of DefaultQuantity and MinQuantity, at least 1.</summary>
    [JsonIgnore]
    public int SelectedQuantity => Math.Max(1, Math.Max(DefaultQuantity ?? 0, MinQuantity));

    /// <summary>
    /// Case-insensitive so "automatic" and "AUTOMATIC" also lock the addon.
    /// </summary>
    [JsonIgnore]
    public bool IsAutomatic => string.Equals(InclusionType, "Automatic", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsRequired => string.Equals(InclusionType, "Required", StringComparison.OrdinalIgnoreCase);
    /// <summary>Locked states Automatic and Required.</summary>
    [JsonIgnore]
    public bool IsLocked => IsAutomatic || IsRequired;

    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }
    [JsonPropertyName("WizardStepTag")]
    public string? WizardStepTag { get; set; }

    [JsonIgnore]
    /// <summary>
    /// Texto de exibição enriquecido com preço quando o adicional tem custo.
    /// Ex: "Leite Condensado" (grátis) ou "Leite Condensado (+R$ 0,50)" (pago).
    /// </summary>
    public string DisplayText => AdditionalPrice > 0
        ? $"{AddonProductName} (+R$ {AdditionalPrice:N2})"
        : AddonProductName;
}

/// <summary>
/// Packaging/bag assigned to a product.
/// </summary>
public class ProductPackagingDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }
    [JsonPropertyName("SupplyProductId")]
    public Guid SupplyProductId { get; set; }
    [JsonPropertyName("SupplyProductName")]
    public string SupplyProductName { get; set; } = string.Empty;
    [JsonPropertyName("VariationId")]
    public Guid? VariationId { get; set; }
    [JsonPropertyName("VariationType")]
    public string? VariationType { get; set; }
    [JsonPropertyName("VariationValue")]
    public string? VariationValue { get; set; }
    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }
    [JsonPropertyName("Unit")]
    public string Unit { get; set; } = string.Empty;
    [JsonPropertyName("ChargeAmount")]
    public decimal ChargeAmount { get; set; }
    [JsonPropertyName("ChargeCurrency")]
    public string ChargeCurrency { get; set; } = "BRL";
    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }

    /// <summary>
    /// Explicit scope always wins over the inference from VariationId. Null = unset.
    /// </summary>
    [JsonPropertyName("VariationScope")]
    public string? VariationScope { get; set; }

    /// <summary>
    /// Without an explicit scope, a null VariationId means all variations and a set one means that
    /// variation only.
    /// </summary>
    private string EffectiveScope => VariationScope ?? (VariationId is null ? "AllVariations" : "SpecificVariation");

    public bool AppliesTo(Guid? selectedVariationId)
    {
        // An unrecognized scope string falls to the default arm and applies to every selection.
        return EffectiveScope switch
        {
            "BaseRecipeOnly" => selectedVariationId is null,
            "SpecificVariation" => VariationId is not null && VariationId == selectedVariationId,
            _ => true
        };
    }
}
