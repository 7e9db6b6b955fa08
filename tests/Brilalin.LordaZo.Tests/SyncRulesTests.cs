/*
 * Tests the pure sync rules: which outbox events a push batch takes under retry backoff, and when
 * a server-side cancel must be recorded locally as an already-synced event. A fixed clock makes
 * every backoff window exact. The backoff cases imply a window of 30s doubling per retry up to a
 * 300s cap.
 */
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Endpoints;
using Brilalin.LordaZo.Core.Extensions;
using Brilalin.LordaZo.Core.Models.Orders;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Tests;

public class SyncRulesTests
{
    /// <summary>
    /// Fixed reference clock, passed to Select as "now", so each backoff window is measured exactly
    /// against LastRetryAt.
    /// </summary>
    private static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A null secondsSinceRetry leaves LastRetryAt null, which stands for an event never tried;
    /// otherwise the last try is that many seconds before Now.
    /// </summary>
    private static LocalEvent Event(string id, int retryCount = 0, double? secondsSinceRetry = null) => new()
    {
        EventId = id,
        RetryCount = retryCount,
        LastRetryAt = secondsSinceRetry is { } s ? Now.AddSeconds(-s) : null
    };

    [Theory]
    [InlineData(0, null, true)]      // never tried
    [InlineData(1, 29.0, false)]     // 30s window
    [InlineData(1, 30.0, true)]
    [InlineData(3, 119.0, false)]    // 120s window
    [InlineData(9, 299.0, false)]    // doubling stops at 5 min
    [InlineData(9, 300.0, true)]
    public void Select_WaitsTheBackoffWindowSinceTheLastTry(int retryCount, double? secondsAgo, bool selected)
    {
        // A batch limit of 50 is far above one event, so only the backoff rule decides whether the
        // event is taken.
        var batch = SyncPushBatch.Select([Event("e", retryCount, secondsAgo)], Now, 50, ignoreBackoff: false);

        Assert.Equal(selected, batch.Count == 1);
    }

    [Fact]
    public void Select_SkipsWaitingEventsFillsTheBatchInOrder_AndIgnoreBackoffTakesAll()
    {
        // "b" has 2 retries, so it must wait 60s, and it was tried 5s ago; "d" has 1 retry, so it
        // must wait 30s, and it was tried 1s ago. Both are still waiting.
        var events = new[] { Event("a"), Event("b", 2, 5), Event("c"), Event("d", 1, 1), Event("e"), Event("f") };

        // The limit of 3 is filled in input order from the eligible events, so "a", "c", "e" are
        // taken and "f" is left out.
        var batch = SyncPushBatch.Select(events, Now, 3, ignoreBackoff: false);
        // With backoff ignored, the first three events are taken whatever their retry state.
        var forced = SyncPushBatch.Select(events, Now, 3, ignoreBackoff: true);

        Assert.Equal(["a", "c", "e"], batch.Select(e => e.EventId));
        Assert.Equal(["a", "b", "c"], forced.Select(e => e.EventId));
    }

    [Theory]
    [InlineData("Cancelled", new string[0], true)]
    [InlineData("cancelled", new[] { "OrderCreated" }, true)]
    [InlineData("Cancelled", new[] { "OrderCreated", "OrderCancelled" }, false)]
    [InlineData("Completed", new[] { "OrderCreated" }, false)]
    public void ShouldRecordRemoteCancel_OnlyForAServerCancelWithNoLocalCancel(string status, string[] localTypes, bool expected)
    {
        var order = new OrderSummaryResponse { OrderId = Guid.NewGuid(), Status = status };
        // Every local event shares the order's aggregate id, so only the event types decide
        // whether a local cancel already exists.
        var local = localTypes.Select(t => new LocalEvent { EventType = t, AggregateId = order.OrderId.ToString() });

        Assert.Equal(expected, SyncReconciliation.ShouldRecordRemoteCancel(order, local));
    }

    [Fact]
    public void BuildRemoteCancelEvent_IsAlreadySyncedAndMirrorsTheServer()
    {
        var cancelledAt = Now.AddMinutes(-10);
        var order = new OrderSummaryResponse { OrderId = Guid.NewGuid(), Status = "Cancelled", CancelledAt = cancelledAt };

        // Arguments are device, store and register ids, the new event id, and the time used as
        // SyncedAt.
        var evt = SyncReconciliation.BuildRemoteCancelEvent(order, "dev", "store", "register", "evt-1", Now);

        Assert.Equal(("evt-1", order.OrderId.ToString(), "Order", "OrderCancelled"), (evt.EventId, evt.AggregateId, evt.AggregateType, evt.EventType));
        Assert.Equal(Now, evt.SyncedAt);
        Assert.Equal(cancelledAt, evt.OccurredAt);
        Assert.Equal(("dev", "store", "register"), (evt.DeviceId, evt.StoreId, evt.CashRegisterId));
        // The payload is stored as JSON text and must carry the order id and the fixed
        // server-cancel reason.
        var payload = JsonSerializer.Deserialize<OrderCancelledEventPayload>(evt.Payload)!;
        Assert.Equal(order.OrderId.ToString(), payload.OrderId);
        Assert.Equal("Cancelada no servidor", payload.Reason);
    }
}
