/*
 * Holds the product fields used in management lists. Most properties use camelCase JSON names, but
 * Barcodes keeps the PascalCase name "Barcodes". BaseVariationName reuses ProductDetailDto's
 * normalization, so both types trim labels and turn blank ones into null in the same way.
 */
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Product data transfer object for product management operations.
/// </summary>
public class ProductDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
    [JsonPropertyName("description")]
    public string? Description { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// PriceAmount is read and written under the JSON name "price", so renaming the property leaves
    /// the payload unchanged.
    /// </summary>
    [JsonPropertyName("price")]
    public decimal PriceAmount { get; set; }
    [JsonPropertyName("storeId")]
    public Guid StoreId { get; set; }
    [JsonPropertyName("sku")]
    public string Sku { get; set; } = string.Empty;
    [JsonPropertyName("currency")]
    public string PriceCurrency { get; set; } = "BRL";
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }
    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Because it is ignored by JSON, this path is never sent in a payload or filled from one.
    /// </summary>
    [JsonIgnore]
    public string? ImageCachePath { get; set; }
    [JsonPropertyName("categories")]
    public List<CategoryDto>? Categories { get; set; }
    [JsonPropertyName("stockQuantity")]
    public decimal? StockQuantity { get; set; }
    [JsonPropertyName("stockUnit")]
    public string? StockUnit { get; set; }
    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = string.Empty;

    // Base (padrão da receita) — grupo com nome próprio. Null = "Padrão".
    [JsonPropertyName("baseVariationLabel")]
    public string? BaseVariationLabel { get; set; }
    /// <summary>
    /// A label of "  Grande " gives "Grande", while null, empty or whitespace gives null, so
    /// callers choose their own fallback.
    /// </summary>
    [JsonIgnore]
    public string? BaseVariationName => ProductDetailDto.NormalizeBaseVariationLabel(BaseVariationLabel);

    [JsonPropertyName("Barcodes")]
    public List<ProductBarcodeDto> Barcodes { get; set; } = new();
}
