using System;
using System.Collections.Generic;
using System.Linq;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Escolha do operador para UM produto dentro de um combo/composição:
/// a variação específica e os addons selecionados.
/// <see cref="PriceContribution"/> soma o <c>PriceAdjustment</c> da variação
/// (quando escolhida e não fixa) + addons selecionados.
/// </summary>
public class ComboComponentSelection
{
    public string ProductName { get; set; } = string.Empty;
    public Guid ComboItemId { get; set; }
    public Guid ComponentProductId { get; set; }
    public int Quantity { get; set; } = 1;
    public List<SelectedAddonItem> SelectedAddons { get; set; } = new();

    /// <summary>
    /// Variação escolhida pelo operador. <c>null</c> = nenhuma variação
    /// escolhida; o pedido usa a variação base.
    /// </summary>
    public RecipeVariationDto? SelectedVariation { get; set; }

    /// <summary>
    /// <c>true</c> quando o ajuste de preço da variação já está no preço do
    /// combo — <see cref="PriceContribution"/> vira 0 para a variação (addons
    /// seguem somados).
    /// </summary>
    public bool VariationIsFixed { get; set; }

    /// <summary>
    /// Nome da variação base, exibido no <see cref="Summary"/> quando
    /// <see cref="SelectedVariation"/> é <c>null</c>. <c>null</c> = sem variação
    /// base conhecida.
    /// </summary>
    public string? BaseVariationName { get; set; }

    /// <summary>
    /// Acréscimo/decréscimo de preço desta escolha — variação escolhida +
    /// addons.
    /// </summary>
    public decimal PriceContribution =>
        (VariationIsFixed ? 0 : (SelectedVariation?.PriceAdjustment ?? 0m))
        + SelectedAddons.Sum(a => a.Addon.AdditionalPrice * a.Quantity);

    /// <summary>Texto da escolha na composição ("Acarajé (Dobrada, +Ovo cozido)").</summary>
    public string Summary
    {
        get
        {
            var details = new List<string>();
            // A chosen variation replaces the base name; the two are never shown together.
            if (SelectedVariation != null)
                details.Add(SelectedVariation.VariationValue);
            else if (!string.IsNullOrWhiteSpace(BaseVariationName))
                details.Add(BaseVariationName!);
            // Addon quantities of 1 or less show no "xN" suffix.
            details.AddRange(SelectedAddons.Select(a => a.Quantity > 1
                ? $"+{a.Addon.AddonProductName} x{a.Quantity}"
                : $"+{a.Addon.AddonProductName}"));
            // The item Quantity goes in the title and the addon quantities in the details, e.g.
            // "2x Acarajé (Dobrada, +Ovo x2)".
            var title = Quantity > 1 ? $"{Quantity}x {ProductName}" : ProductName;
            return details.Count == 0 ? title : $"{title} ({string.Join(", ", details)})";
        }
    }
}
