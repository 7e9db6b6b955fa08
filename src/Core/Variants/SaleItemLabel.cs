using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Core.Variants;

/// <summary>
/// O nome de um item da venda vindo da cozinha, do histórico, do comprovante
/// ou da venda que volta para a edição: o nome do produto com a grade escolhida
/// ao lado, como o vendedor escolheu na tela.
/// </summary>
public static class SaleItemLabel
{
    /// <summary>
    /// O texto da grade do item da venda, ou <c>null</c> quando o item não é de
    /// uma grade — ou quando a grade escolhida não é encontrada no catálogo.
    /// </summary>
    public static string? VariantText(OrderItemData item, Func<Guid, ProductDetailDto?> catalog)
    {
        if (item.VariantId is not { } variantId)
        {
            return null;
        }

        // A missing product or variant gives null, the same result as an item with no variant.
        return catalog(item.ProductId)?.FindVariant(variantId)?.Label;
    }

    /// <summary>
    /// "Guaraná Lata - Sem açúcar". Item sem grade → só o nome do produto.
    /// Produto sem grade para mostrar (apagado do catálogo) → também o nome do
    /// produto.
    /// </summary>
    public static string Name(OrderItemData item, Func<Guid, ProductDetailDto?> catalog)
    {
        var variant = VariantText(item, catalog);
        // An empty label is treated like no variant, so the name never ends with a dangling " - ".
        return string.IsNullOrEmpty(variant) ? item.ProductName : item.ProductName + " - " + variant;
    }

    /// <summary>
    /// Resumo dos itens de uma venda. Cada item conta com a grade escolhida,
    /// "2x Pizza - P, 1x Guaraná Lata - Sem açúcar".
    /// </summary>
    public static string Summary(
        IEnumerable<OrderItemData> items,
        Func<Guid, ProductDetailDto?> catalog) =>
        string.Join(", ", items.Select(i => $"{i.Quantity}x {Name(i, catalog)}"));
}
