namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>Pagamento informado no pedido de delivery (pago online ou a receber na entrega).</summary>
public class DeliveryOrderPaymentDto
{
    /// <summary>Código do backend: CASH, CREDIT_CARD, PIX...</summary>
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsPrepaid { get; set; }
    public decimal? ChangeFor { get; set; }
    public decimal ChangeAmount { get; set; }
    public string? Description { get; set; }
}

/// <summary>Estados do pedido de delivery, com os mesmos nomes do backend.</summary>
public static class DeliveryOrderStatuses
{
    public const string Received = "Received";
    public const string Accepting = "Accepting";
    public const string Accepted = "Accepted";
    public const string Ready = "Ready";
    public const string Dispatched = "Dispatched";
    public const string Concluded = "Concluded";
    public const string Rejected = "Rejected";
    public const string Cancelled = "Cancelled";
}

/// <summary>Canais de origem do pedido de delivery.</summary>
public static class DeliveryOrderChannels
{
    public const string OwnMenu = "OwnMenu";
    public const string IFood = "IFood";
}
