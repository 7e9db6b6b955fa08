using Brilalin.LordaZo.Core.Models.Delivery;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Pedido de entrega que acabou de ser aceito.
/// </summary>
public class DeliveryOrderAcceptedEventArgs : EventArgs
{
    public DeliveryOrderDto Order { get; }

    /// <summary>
    /// Carries the order exactly as it was at the moment it was accepted.
    /// </summary>
    public DeliveryOrderAcceptedEventArgs(DeliveryOrderDto order)
    {
        Order = order;
    }
}
