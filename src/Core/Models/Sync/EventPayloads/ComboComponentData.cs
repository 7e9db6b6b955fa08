using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class ComboComponentData
{
    /// <summary>
    /// Explicit camelCase names keep the JSON keys fixed even if serializer naming options change.
    /// </summary>
    [JsonPropertyName("comboItemId")]
    public Guid ComboItemId { get; set; }

    [JsonPropertyName("finishedProductId")]
    public Guid FinishedProductId { get; set; }

    /// <summary>
    /// Whole units per combo.
    /// </summary>
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }

    /// <summary>Variação escolhida para este componente. Null: componente sem variação.</summary>
    [JsonPropertyName("variation")]
    public VariationData? Variation { get; set; }

    /// <summary>Complementos escolhidos para este componente de combo.</summary>
    [JsonPropertyName("addons")]
    public List<AddonData>? Addons { get; set; }
}
