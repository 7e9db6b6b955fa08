namespace Brilalin.LordaZo.Core.Delivery;

/// <summary>Projeção do enum <c>DeliveryResolution</c> da API para o motivo declarado de um encerramento de delivery (<c>OrderCancelled</c>).</summary>
public enum DeliveryResolution
{
    /// <summary>Recusa operacional do pedido de delivery (loja parou, destino indisponível).</summary>
    Reject = 0,
    /// <summary>Desistência do consumidor do pedido de delivery.</summary>
    Cancel = 1,
}
