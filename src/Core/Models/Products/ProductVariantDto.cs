/*
 * Describes one variant in a product's grid, plus the axes that define the grid.
 * ProductDetailDto.FindVariant looks these variants up by Id.
 */
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Variante na grade de um produto. Label usa DisplayValues quando preenchido;
/// senão combina Option1Value e Option2Value.
/// </summary>
public class ProductVariantDto
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }

    [JsonPropertyName("Option1Value")]
    public string Option1Value { get; set; } = string.Empty;

    [JsonPropertyName("DisplayValues")]
    public string DisplayValues { get; set; } = string.Empty;

    [JsonPropertyName("Option2Value")]
    public string? Option2Value { get; set; }

    [JsonPropertyName("Price")]
    public decimal Price { get; set; }

    [JsonPropertyName("StockQuantity")]
    public decimal? StockQuantity { get; set; }

    [JsonPropertyName("Sku")]
    public string Sku { get; set; } = string.Empty;

    [JsonPropertyName("IsActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }

    /// <summary>
    /// Only DisplayValues is trimmed. If it is blank, a blank Option2Value gives Option1Value
    /// alone. Otherwise the two are joined by a space, so "M" and "Azul" give "M Azul".
    /// </summary>
    [JsonIgnore]
    public string Label => !string.IsNullOrWhiteSpace(DisplayValues)
        ? DisplayValues.Trim()
        : string.IsNullOrWhiteSpace(Option2Value)
            ? Option1Value
            : Option1Value + " " + Option2Value;
}

/// <summary>
/// Names one grid axis and lists the values it offers.
/// </summary>
public class ProductVariantAxisDto
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("Values")]
    public List<string> Values { get; set; } = new();
}
