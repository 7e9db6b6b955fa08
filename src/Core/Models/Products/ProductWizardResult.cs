namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Resultado do wizard de montagem de produto — contém variação escolhida,
/// adicionais selecionados com quantidades e flag de viagem.
/// </summary>
public class ProductWizardResult
{
    public ProductDetailDto? Product { get; set; }
    public RecipeVariationDto? SelectedVariation { get; set; }

    /// <summary>
    /// Variante de grade escolhida. Preenchido apenas quando o produto tem
    /// grade de variantes; nulo nos demais produtos.
    /// </summary>
    public ProductVariantDto? SelectedVariant { get; set; }
    public List<SelectedAddonItem> SelectedAddons { get; set; } = new();
    public List<ProductPackagingDto> SelectedPackagings { get; set; } = new();
    public bool IsTakeaway { get; set; }
    /// <summary>
    /// Defaults to 1; neither factory sets it, so callers change it afterwards.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public bool IsConfirmed { get; set; }

    /// <summary>
    /// Per-addon price times its chosen quantity; example 0.50 × 3 plus 2.00 × 1 gives 3.50.
    /// </summary>
    public decimal TotalAddonsPrice => SelectedAddons.Sum(a => a.Addon.AdditionalPrice * a.Quantity);
    /// <summary>
    /// Each selected packaging adds its charge once, regardless of Quantity.
    /// </summary>
    public decimal TotalPackagingCharge => SelectedPackagings.Sum(p => p.ChargeAmount);

    public static ProductWizardResult CreateConfirmed(
        ProductDetailDto product,
        RecipeVariationDto? variation,
        List<SelectedAddonItem> addons,
        List<ProductPackagingDto> packagings,
        bool isTakeaway,
        ProductVariantDto? variant = null)
    {
        return new ProductWizardResult
        {
            Product = product,
            SelectedVariation = variation,
            SelectedVariant = variant,
            SelectedAddons = addons,
            SelectedPackagings = packagings,
            IsTakeaway = isTakeaway,
            IsConfirmed = true
        };
    }

    public static ProductWizardResult CreateCancelled(ProductDetailDto product)
    {
        // Product is kept even on cancel so callers can still tell which product was dismissed.
        return new ProductWizardResult { Product = product, IsConfirmed = false };
    }
}
