using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// Um item do pedido, com produto, variacao, adicionais e o porque do preco.
///
/// Um item para tudo o que aparece na ficha: produto, variacao, adicional, combo,
/// retirada de proteina, quantidade e o porque do preco. Nao e detalhe de logistica,
/// e o pedido em si: sem isso o ticket impresso e o pedido aceito na plataforma nao
/// batem.
///
/// <see cref="CustomerOrderItemId"/> e argumento de retorno aceito pelo backend.
/// </summary>
public class CustomerOrderItemDto
{
    /// <summary>
    /// The wire name stays deliveryOrderItemId although the property is named differently; changing
    /// it breaks deserialization.
    /// </summary>
    [JsonPropertyName("deliveryOrderItemId")]
    public Guid CustomerOrderItemId { get; set; }

    public Guid? ProductId { get; set; }

    /// <summary>
    /// Nome exibido: Produto, ou "Produto (variacao)" quando a variacao nao e neutra.
    /// </summary>
    public string ProductName { get; set; } = string.Empty;

    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Taken as sent; not recomputed from UnitPrice times Quantity here.
    /// </summary>
    public decimal LineTotal { get; set; }

    /// <summary>
    /// JSON {SelectedVariations:[...]}, consumido como esta pelo OrdersController.
    /// Sem isso uma calabresa e uma marguerita sairiam iguais na cozinha.
    /// </summary>
    public string SelectionJson { get; set; } = "{}";

    /// <summary>
    /// A linha que vai para a cozinha, pronta: (Produto) Variacao +R$x +Adicional +Combo:(...).
    /// </summary>
    public string? SelectionSummary { get; set; }

    public string? Observations { get; set; }
}
