/*
 * Carries one chosen variation of a product; each property has its JSON name pinned in camelCase,
 * so the wire names stay fixed whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>A escolha de uma variacao de um produto.</summary>
public class MenuVariationSelectionDto
{
    [JsonPropertyName("variationId")]
    public Guid VariationId { get; set; }

    [JsonPropertyName("variationType")]
    public string VariationType { get; set; } = string.Empty;

    [JsonPropertyName("variationValue")]
    public string VariationValue { get; set; } = string.Empty;

    [JsonPropertyName("priceAdjustment")]
    public decimal PriceAdjustment { get; set; }
}
