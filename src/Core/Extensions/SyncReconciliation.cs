using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Orders;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Core.Extensions;

/// <summary>
/// Cancelamento feito fora deste terminal (backoffice, outro PDV): o backend marca a venda
/// como cancelada e o log local ainda não tem o OrderCancelled dela.
/// </summary>
public static class SyncReconciliation
{
    public const string OrderCancelledEventType = "OrderCancelled";

    /// <summary>
    /// Só venda cancelada no servidor e sem OrderCancelled no log local (enviado ou não).
    /// </summary>
    public static bool ShouldRecordRemoteCancel(OrderSummaryResponse order, IEnumerable<LocalEvent> localEvents)
        => order.IsCancelled
           && !localEvents.Any(e => e.EventType == OrderCancelledEventType);

    /// <summary>
    /// O evento já nasce sincronizado (SyncedAt = agora): ele espelha o servidor e não deve
    /// voltar para lá como um novo cancelamento.
    /// </summary>
    public static LocalEvent BuildRemoteCancelEvent(
        OrderSummaryResponse order,
        string deviceId,
        string storeId,
        string cashRegisterId,
        string eventId,
        DateTime nowUtc)
    {
        var payload = new OrderCancelledEventPayload
        {
            OrderId = order.OrderId.ToString(),
            Reason = order.CancellationReason ?? "Cancelada no servidor",
            CancelledAt = order.CancelledAt ?? nowUtc
        };

        return new LocalEvent
        {
            EventId = eventId,
            AggregateId = order.OrderId.ToString(),
            AggregateType = "Order",
            EventType = OrderCancelledEventType,
            Payload = JsonSerializer.Serialize(payload),
            OccurredAt = order.CancelledAt ?? nowUtc,
            SyncedAt = nowUtc,
            DeviceId = deviceId,
            StoreId = storeId,
            CashRegisterId = cashRegisterId
        };
    }
}
