/*
 * Carries the outcome of an addon picker for one product: the product, the chosen addons with
 * their quantities, and whether the operator confirmed. The two factories give the two preset
 * shapes, and the price total is recomputed from the list on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>Item addon selecionado com quantidade escolhida.</summary>
public class SelectedAddonItem
{
    public ProductAddonDto Addon { get; set; } = null!;
    public int Quantity { get; set; }
}

/// <summary>
/// Resultado do modal de seleção de addons.
/// </summary>
public class AddonSelectionResult
{
    public ProductDetailDto Product { get; set; } = null!;
    public List<SelectedAddonItem> SelectedAddons { get; set; } = new();
    public bool IsConfirmed { get; set; }

    /// <summary>
    /// Sums price times quantity: addons at 2.50 x2 and 1.00 x1 give 6.00; an empty list gives 0.
    /// </summary>
    public decimal TotalAddonsPrice => SelectedAddons
        .Sum(a => a.Addon.AdditionalPrice * a.Quantity);

    public static AddonSelectionResult CreateConfirmed(ProductDetailDto product, List<SelectedAddonItem> selectedAddons)
    {
        return new AddonSelectionResult
        {
            Product = product,
            SelectedAddons = selectedAddons,
            IsConfirmed = true
        };
    }

    public static AddonSelectionResult CreateCancelled(ProductDetailDto product)
    {
        return new AddonSelectionResult
        {
            Product = product,
            SelectedAddons = new List<SelectedAddonItem>(),
            IsConfirmed = false
        };
    }
}
