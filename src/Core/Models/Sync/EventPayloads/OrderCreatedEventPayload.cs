namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

/// <summary>
/// Carga útil do evento de venda registrada.
/// Emitido ao finalizar pedido. O gerente envia ao HUB com credenciais web; o HUB persiste e mantém no mesmo .db.
/// </summary>
public class OrderCreatedEventPayload
{
    /// <summary>
    /// Defaults to a new OrderData, so an omitted key yields an empty order, not null.
    /// </summary>
    public OrderData Order { get; set; } = new();
    public List<PaymentData> Payments { get; set; } = [];
}
