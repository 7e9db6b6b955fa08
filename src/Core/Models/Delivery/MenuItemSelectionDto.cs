/*
 * Describes one chosen menu item and its chosen addons as JSON. Every property name is fixed in
 * camelCase by JsonPropertyName, so the stored text keeps these keys whatever naming policy the
 * serializer uses.
 */
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>A escolha de um item do cardápio, gravada em JSON no item do pedido.</summary>
public class MenuItemSelectionDto
{
    [JsonPropertyName("productId")]
    public Guid ProductId { get; set; }

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = string.Empty;

    [JsonPropertyName("productSku")]
    public string ProductSku { get; set; } = string.Empty;

    [JsonPropertyName("productBasePrice")]
    public decimal ProductBasePrice { get; set; }

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }

    /// <summary>
    /// Variation, Addons and SelectedPackagingIds are nullable, so an item without them may hold
    /// null instead of an empty list, and readers have to handle both.
    /// </summary>
    [JsonPropertyName("variation")]
    public MenuVariationSelectionDto? Variation { get; set; }

    [JsonPropertyName("addons")]
    public List<MenuAddonSelectionDto>? Addons { get; set; }

    [JsonPropertyName("selectedPackagingIds")]
    public List<Guid>? SelectedPackagingIds { get; set; }
}

/// <summary>Um adicional escolhido, com o preço efetivo cobrado.</summary>
public class MenuAddonSelectionDto
{
    [JsonPropertyName("addonId")]
    public Guid AddonId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("effectivePrice")]
    public decimal EffectivePrice { get; set; }

    /// <summary>
    /// InclusionType is nullable here, unlike AddonData, where it defaults to Optional.
    /// </summary>
    [JsonPropertyName("inclusionType")]
    public string? InclusionType { get; set; }

    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
}
