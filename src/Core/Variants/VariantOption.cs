namespace Brilalin.LordaZo.Core.Variants;

using Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// One selectable value of a variant axis, paired with the stock it leads to
/// <see cref="StockQuantity" /> is null when any variant behind the value tracks no inventory,
/// so shown stock stays null rather than undercounting.
/// </summary>
public sealed record VariantOption(string Value, decimal? StockQuantity, ProductVariantDto? Variant);
