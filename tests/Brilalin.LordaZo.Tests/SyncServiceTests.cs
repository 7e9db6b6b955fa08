/*
 * Drives the sync service end to end against a TestDatabase whose fake backend answers queued
 * responses per method and path and records every request. Pushes check which outbox events are
 * marked synced, how refusals and HTTP errors are kept with retry counts, and that backoff holds
 * events back. Pulls check that each reference cache is filled, the per-store checkpoint advances,
 * and deletions apply on the next round. Other tests cover a failing hard sync, one-time recording
 * of server cancels, and the wording of the outdated-terminal notice.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Messages;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Variants;
using Brilalin.LordaZo.Tests.Support;
using CommunityToolkit.Mvvm.Messaging;

namespace Brilalin.LordaZo.Tests;

public class SyncServiceTests
{
    /// <summary>
    /// Web defaults read the recorded request bodies with camelCase, case-insensitive property
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static SyncEventsRequest Posted(RecordedRequest request) => JsonSerializer.Deserialize<SyncEventsRequest>(request.Body, Web)!;

    /// <summary>The backend accepting every event it is sent.</summary>
    internal static (HttpStatusCode, object?) AcceptAll(RecordedRequest request) =>
        (HttpStatusCode.OK, new SyncEventsResponse { SuccessfulEventIds = Posted(request).Events.Select(e => e.EventId).ToList() });

    [Fact]
    public async Task Push_SendsTheOutboxAndMarksTheAcceptedIdsSynced_ARefusedOneCountsARetry()
    {
        using var db = new TestDatabase();
        SaleTests.OpenRegister(db);
        // Two sales produce two unsynced outbox events, one per order, found below by aggregate
        // id.
        var accepted = await db.Get<IOrderService>().CreateOrderAsync(SaleTests.Cart(), SaleTests.Payments());
        var refused = await db.Get<IOrderService>().CreateOrderAsync(SaleTests.Cart(), SaleTests.Payments());
        var local = await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync();
        var acceptedEvent = local.Single(e => e.AggregateId == accepted.ToString());
        var refusedEvent = local.Single(e => e.AggregateId == refused.ToString());
        // The backend accepts the first event and refuses the second with an error message, so
        // both outcomes are exercised in one push.
        db.Backend.Handler.On(HttpMethod.Post, "/sync/events", HttpStatusCode.OK, new SyncEventsResponse
        {
            SuccessfulEventIds = [acceptedEvent.EventId],
            FailedEvents = [new() { EventId = refusedEvent.EventId, ErrorMessage = "Produto inativo" }]
        });

        var synced = await db.Get<ISyncService>().SyncEventsToBackendAsync();

        Assert.Equal(1, synced);
        var posted = Posted(Assert.Single(db.Backend.Handler.RequestsTo("/sync/events")));
        Assert.Equal(db.Get<IEventPublisher>().GetDeviceId(), posted.DeviceId);
        // Both events go out in a single POST, with the same ids, payloads and device sequences,
        // in the order the outbox returns them.
        Assert.Equal(local.Select(e => (e.EventId, e.Payload, e.DeviceSequence)), posted.Events.Select(e => (e.EventId, e.Payload, e.DeviceSequence)));
        var left = Assert.Single(await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync());
        // The refused event stays unsynced with one retry counted and the server's message kept.
        Assert.Equal((refusedEvent.EventId, 1, "Produto inativo"), (left.EventId, left.RetryCount, left.LastErrorMessage));
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, 1)]
    [InlineData(HttpStatusCode.Unauthorized, 0)]
    [InlineData(HttpStatusCode.TooManyRequests, 0)]
    [InlineData(HttpStatusCode.ServiceUnavailable, 0)]
    public async Task ARejectedPush_KeepsTheEventWithItsError_AndOnlyA4xxCountsARetry(HttpStatusCode status, int retries)
    {
        using var db = new TestDatabase();
        SaleTests.OpenRegister(db);
        await db.Get<IOrderService>().CreateOrderAsync(SaleTests.Cart(), SaleTests.Payments());
        // A raw JSON body; the stored error must contain the status code and this body text.
        db.Backend.Handler.On(HttpMethod.Post, "/sync/events", status, """{"title":"recusado"}""");

        var outcome = await db.Get<ISyncService>().PushPendingEventsAsync();
        // Still inside its backoff window: the next round sends nothing.
        await db.Get<ISyncService>().PushPendingEventsAsync();

        // Any rejected status yields zero synced and the Failed flag set.
        Assert.Equal((0, true), (outcome.Synced, outcome.Failed));
        var evt = Assert.Single(await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync());
        // A 400 counts a retry; 401, 429 and 503 leave the count at 0.
        Assert.Equal(retries, evt.RetryCount);
        Assert.StartsWith($"Sync failed with HTTP {(int)status}", evt.LastErrorMessage);
        Assert.Contains("recusado", evt.LastErrorMessage);
        Assert.NotNull(evt.LastRetryAt);
        // Exactly one POST shows the second round sent nothing, in every status case.
        Assert.Single(db.Backend.Handler.RequestsTo("/sync/events"));
    }

    [Fact]
    public async Task Pull_FillsTheCachesMovesTheCheckpoint_AndAppliesDeletionsNextTime()
    {
        using var db = new TestDatabase();
        var storeId = Guid.NewGuid();
        var categoryId = Guid.NewGuid();
        // The barcode carries surrounding spaces, yet the lookup below uses the bare code, so the
        // cache must store it trimmed.
        var product = new ProductDetailDto
        {
            Id = Guid.NewGuid(), StoreId = storeId, Name = "Agua", Sku = "AG", Price = 5m, ProductType = "Finished",
            Barcodes = [new() { Id = Guid.NewGuid(), Code = " 7891000 ", IsPrimary = true }]
        };
        // The full product detail travels as serialized JSON inside the update, next to the flat
        // price and category fields.
        var productUpdate = new ProductUpdateDto
        {
            ProductId = product.Id, Name = "Agua", Sku = "AG", BasePrice = 5m, CategoryId = categoryId, ProductType = "Finished",
            IsActive = true, UpdatedAt = DateTime.UtcNow, FullProductData = JsonSerializer.Serialize(product)
        };
        var userId = Guid.NewGuid();
        var orderId = Guid.NewGuid();
        var firstStamp = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The same compatibility data comes back on both syncs, to show the notice is published
        // only once.
        var compatibility = new ClientCompatibilityDto { OutdatedTerminals = [new() { Name = "Caixa 2", Version = "1.8.0" }] };
        // Two handlers on the same GET are served in order: the first sync gets the full data and
        // the second gets only a deletion.
        db.Backend.Handler
            .On(HttpMethod.Get, "/sync/updates", HttpStatusCode.OK, new SyncUpdatesResponse
            {
                SyncTimestamp = firstStamp,
                Products = [productUpdate],
                Categories =
                [
                    new() { CategoryId = categoryId, Name = "Bebidas", IsActive = true, StoreId = storeId },
                    new() { CategoryId = Guid.NewGuid(), Name = "INSUMOS", IsActive = true, StoreId = storeId }
                ],
                Users = [new() { UserId = userId, Email = "ana@loja.test", FirstName = "Ana", Role = "Caixa", OfflineLoginEnabled = true,
                    OfflineCredential = new() { Hash = "$argon2id$hash", Version = 2 } }],
                Stores = [new() { StoreId = storeId, Name = "Loja Centro", IsActive = true }],
                PaymentMethods = [new() { PaymentMethodId = Guid.NewGuid(), StoreId = storeId, DisplayName = "Pix", IsActive = true }],
                FiscalDocuments = [new() { FiscalDocumentId = Guid.NewGuid(), OrderId = orderId, Status = "Authorized", AccessKey = "3526", UpdatedAt = firstStamp }],
                ClientCompatibility = compatibility
            })
            .On(HttpMethod.Get, "/sync/updates", HttpStatusCode.OK, new SyncUpdatesResponse
            {
                SyncTimestamp = firstStamp.AddHours(1),
                Products = [new() { ProductId = product.Id, IsDeleted = true }],
                ClientCompatibility = compatibility
            });
        var notices = new List<string?>();
        // The recipient is kept alive until the end by GC.KeepAlive, so a messenger holding weak
        // references cannot drop the handler before the asserts.
        var recipient = new object();
        db.Get<IMessenger>().Register<ClientCompatibilityMessage>(recipient, (_, m) => notices.Add(m.Notice));
        var sync = db.Get<ISyncService>();

        var first = await sync.FullSyncAsync(storeId);

        Assert.True(first.Success && first.ReferenceDataUpdated);
        // With no checkpoint yet, the first request asks for everything since a fixed early time.
        Assert.Contains("since=2000-01-01T00:00:00Z", db.Backend.Handler.RequestsTo("/sync/updates")[0].PathAndQuery);
        var cache = db.Scoped<IProductCacheRepository>();
        var cached = await cache.GetProductByIdAsync(product.Id.ToString());
        Assert.Equal((storeId.ToString(), categoryId.ToString(), 5m), (cached!.StoreId, cached.CategoryId, cached.BasePrice));
        Assert.Equal(product.Id.ToString(), (await cache.FindBarcodeAsync("7891000", storeId.ToString()))?.ProductId);
        Assert.Equal(["Bebidas"], (await cache.GetActiveCategoriesByStoreAsync(storeId.ToString())).Select(c => c.Name));
        Assert.Equal("$argon2id$hash", (await cache.GetUserByIdAsync(userId.ToString()))?.OfflineCredentialHash);
        Assert.Equal("Loja Centro", (await cache.GetStoreByIdAsync(storeId.ToString()))?.Name);
        Assert.Equal("Pix", Assert.Single(await db.Scoped<IPaymentMethodCacheRepository>().ListByStoreAsync(storeId.ToString())).DisplayName);
        Assert.Equal("Authorized", (await db.Scoped<IFiscalDocumentCacheRepository>().GetByOrderIdAsync(orderId.ToString()))?.Status);
        // The checkpoint is stored per store under a key built from the store id and set to the
        // response's SyncTimestamp.
        Assert.Equal(firstStamp, (await cache.GetSyncCheckpointAsync($"LastBackendSync_{storeId}"))?.LastSyncTimestamp);

        await sync.FullSyncAsync(storeId);

        // The next request sends the saved checkpoint in round-trip ("o") format.
        Assert.Contains($"since={firstStamp:o}", db.Backend.Handler.RequestsTo("/sync/updates")[1].PathAndQuery);
        var after = db.Scoped<IProductCacheRepository>();
        // The IsDeleted flag removes both the product and its barcode from the cache.
        Assert.Null(await after.GetProductByIdAsync(product.Id.ToString()));
        Assert.Null(await after.FindBarcodeAsync("7891000", storeId.ToString()));
        Assert.Equal(firstStamp.AddHours(1), (await after.GetSyncCheckpointAsync($"LastBackendSync_{storeId}"))?.LastSyncTimestamp);
        // The same notice is published once, not on every sync.
        Assert.Equal([OutdatedTerminalNotice.Build(compatibility)], notices);
        GC.KeepAlive(recipient);
    }

    [Fact]
    public async Task AHardSyncWhoseDownloadFails_IsNotReportedDone()
    {
        using var db = new TestDatabase();
        // Every download attempt fails with 503.
        db.Backend.Handler.On(HttpMethod.Get, "/sync/updates", HttpStatusCode.ServiceUnavailable);

        var result = await db.Get<ISyncService>().HardSyncAsync(Guid.NewGuid());

        Assert.False(result.Success);
        // The failed download is attempted only once, and the whole hard sync reports failure.
        Assert.Single(db.Backend.Handler.RequestsTo("/sync/updates"));
    }

    [Fact]
    public async Task FullSync_RecordsAServerCancelOnce_AsAnAlreadySyncedEvent()
    {
        using var db = new TestDatabase();
        var session = SaleTests.OpenRegister(db);
        // The opened register supplies the store and register ids used in the orders URL below.
        var (storeId, registerId) = (session.StoreId!.Value, session.CashRegisterId!.Value);
        var cancelledRemotely = Guid.NewGuid();
        var cancelledHere = await db.Get<IOrderService>().CreateOrderAsync(SaleTests.Cart(), SaleTests.Payments());
        // This order is cancelled locally, so it already has its own OrderCancelled event before
        // any sync.
        await db.Get<IOrderService>().CancelOrderAsync(cancelledHere, "Troca");
        // Pushes are all accepted; the order list holds one remote cancel, one completed order,
        // and the order already cancelled here.
        db.Backend.Handler
            .On(HttpMethod.Post, "/sync/events", AcceptAll)
            .On(HttpMethod.Get, "/sync/updates", HttpStatusCode.OK, new SyncUpdatesResponse { SyncTimestamp = DateTime.UtcNow })
            .On(HttpMethod.Get, $"/{storeId}/orders/cash-register/{registerId}", HttpStatusCode.OK, new object[]
            {
                new { orderId = cancelledRemotely, status = "Cancelled", cancellationReason = "Estorno no backoffice" },
                new { orderId = Guid.NewGuid(), status = "Completed" },
                new { orderId = cancelledHere, status = "Cancelled" }
            });
        var sync = db.Get<ISyncService>();

        await sync.FullSyncAsync(storeId, registerId);
        // A second round with the same server answer checks that the remote cancel is not recorded
        // twice.
        await sync.FullSyncAsync(storeId, registerId);

        var repository = db.Scoped<ILocalEventRepository>();
        var remote = Assert.Single(await repository.GetEventsByAggregateAsync(cancelledRemotely.ToString(), "Order"));
        Assert.Equal("OrderCancelled", remote.EventType);
        Assert.NotNull(remote.SyncedAt);
        // The recorded cancel is marked synced and has no device sequence, since it mirrors the
        // server rather than a local action.
        Assert.Null(remote.DeviceSequence);
        Assert.Contains("Estorno no backoffice", remote.Payload);
        // The order cancelled on this device keeps a single OrderCancelled event; the server's
        // cancel does not add another.
        Assert.Single(await repository.GetEventsByAggregateAsync(cancelledHere.ToString(), "Order"), e => e.EventType == "OrderCancelled");
        // No push body contains the recorded cancel, because it is already marked synced.
        Assert.DoesNotContain(db.Backend.Handler.RequestsTo("/sync/events"), r => r.Body.Contains(remote.EventId));
    }

    [Theory]
    [InlineData(0, null)]
    [InlineData(1, "O terminal Caixa 2 (1.8.0) não registra a grade de variantes.")]
    [InlineData(2, "Os terminais Caixa 2 (1.8.0), sem nome (versão desconhecida) não registram a grade de variantes.")]
    public void OutdatedTerminalNotice_NamesEachOutdatedTerminal(int count, string? start)
    {
        // The second terminal has an empty name and a blank version, which the notice must replace
        // with placeholder wording.
        var terminals = new List<OutdatedTerminalDto> { new() { Name = " Caixa 2 ", Version = "1.8.0" }, new() { Name = "", Version = " " } };
        var notice = OutdatedTerminalNotice.Build(new ClientCompatibilityDto { OutdatedTerminals = terminals.Take(count).ToList() });

        // No outdated terminals gives no notice. One terminal gives a singular sentence with the
        // trimmed name and version. Two give a plural sentence listing both.
        if (start is null) Assert.Null(notice);
        else Assert.StartsWith(start, notice);
    }
}
