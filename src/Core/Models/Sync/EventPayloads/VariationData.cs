/*
 * JSON shape of a chosen variation, as referenced from ComboComponentData; each JsonPropertyName
 * pins the camelCase wire key regardless of the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class VariationData
{
    [JsonPropertyName("variationId")]
    public Guid VariationId { get; set; }

    /// <summary>Tipo da variação: "SIZE", "FLAVOR" ou "COLOR"</summary>
    [JsonPropertyName("variationType")]
    public string VariationType { get; set; } = string.Empty;

    [JsonPropertyName("variationValue")]
    public string VariationValue { get; set; } = string.Empty;

    /// <summary>
    /// Decimal keeps the adjustment exact, avoiding binary floating-point rounding.
    /// </summary>
    [JsonPropertyName("priceAdjustment")]
    public decimal PriceAdjustment { get; set; }
}
