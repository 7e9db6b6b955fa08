using System.Linq;
using Brilalin.LordaZo.Core.Models.Cart;

namespace Brilalin.LordaZo.Core.Variants;

/// <summary>
/// A regra única de reunir na linha do carrinho o que chegou no mesmo
/// atendimento: a mesma variação do mesmo produto vira uma linha só.
/// </summary>
public static class VariantCartLine
{
    /// <summary>
    /// A linha do carrinho corresponde ao que chegou: mesmo produto, mesma
    /// variação e nenhum adicional/embalagem/combo.
    /// </summary>
    public static bool SameLine(CartItemDto item, Guid productId, Guid variantId) =>
        item.ProductId == productId
        && item.VariantId == variantId
        && !item.SelectedAddons.Any()
        && !item.SelectedPackagingIds.Any()
        && !item.ComboComponents.Any();
}
