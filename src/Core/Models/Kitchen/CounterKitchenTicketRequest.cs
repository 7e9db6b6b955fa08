namespace Brilalin.LordaZo.Core.Models.Kitchen;

/// <summary>
/// Pedido do caixa para o laboratório/KDS, usado quando o cliente não passa pelo cardápio Product.
/// </summary>
public class CounterKitchenTicketRequest
{
    /// <summary>
    /// Sale quitado já associado ao ticket de cozinha; o backend usa isso como chave idempotente.
    /// </summary>
    public Guid OrderId { get; set; }
    public string Number { get; set; } = string.Empty;
    /// <summary>
    /// Null when the ticket is sent without a terminal id.
    /// </summary>
    public Guid? PosTerminalId { get; set; }
    public DateTime OccurredAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a request built without items serializes as [] rather than null.
    /// </summary>
    public List<CounterKitchenItemRequest> Items { get; set; } = [];
}

/// <summary>Linha do pedido do caixa enviada à cozinha.</summary>
public class CounterKitchenItemRequest
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? Note { get; set; }
    public List<string> Details { get; set; } = [];
    public bool Takeaway { get; set; }
}
