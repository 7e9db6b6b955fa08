/*
 * Records what was picked in the catalog: the product, an optional recipe variation and whether
 * the pick was confirmed. FinalPrice adds the variation's PriceAdjustment to Product.Price, so
 * 20.00 with -2.50 gives 17.50. The cancelled factory keeps the product but drops any variation.
 */
namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Resultado do catálogo de produtos — contém o produto selecionado, variação escolhida e preço.
/// </summary>
public class ProductSelectionResult
{
    public ProductDetailDto Product { get; set; } = null!;
    public RecipeVariationDto? SelectedVariation { get; set; }

    /// <summary>Preço final: preço base do produto + ajuste da variação selecionada.</summary>
    public decimal FinalPrice => SelectedVariation != null
        ? Product.Price + SelectedVariation.PriceAdjustment
        : Product.Price;

    public bool IsConfirmed { get; set; }

    /// <summary>
    /// With no variation this falls back to the base group name. When that is null or empty the
    /// result is just Product.Name; otherwise it is "Name - text".
    /// </summary>
    public string DisplayName => Product.VariationTextFor(SelectedVariation) is { Length: > 0 } variationText
        ? $"{Product.Name} - {variationText}"
        : Product.Name;

    public static ProductSelectionResult CreateBaseSelection(ProductDetailDto product)
    {
        return new ProductSelectionResult { Product = product, SelectedVariation = null, IsConfirmed = true };
    }

    public static ProductSelectionResult CreateVariationSelection(ProductDetailDto product, RecipeVariationDto variation)
    {
        return new ProductSelectionResult { Product = product, SelectedVariation = variation, IsConfirmed = true };
    }

    public static ProductSelectionResult CreateCancelled(ProductDetailDto product)
    {
        return new ProductSelectionResult { Product = product, SelectedVariation = null, IsConfirmed = false };
    }
}
