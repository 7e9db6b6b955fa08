/*
 * Checks the local SQLite store through its repositories: the migrated schema against the EF Core
 * model, the event outbox queue and its sync marking, the installation id that stamps published
 * events, and the product, barcode, payment method and fiscal document caches. Each test builds
 * its own TestDatabase and mostly asks db.Scoped for the repository again before each write and
 * each read. Small factory helpers fill the required fields so a test sets only the values it
 * asserts on.
 */
using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Tests.Support;
using Microsoft.EntityFrameworkCore;

namespace Brilalin.LordaZo.Tests;

public class LocalDatabaseTests
{
    [Fact]
    public void Migrate_CreatesEveryDbSetsTableAndIndexes()
    {
        using var db = new TestDatabase();
        using var context = db.Factory.CreateDbContext();
        var connection = context.Database.GetDbConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // sqlite_master lists tables and indexes by name; only membership is checked below, so
        // extra objects in the file do not fail the test.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table', 'index')";
        var objects = new HashSet<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) objects.Add(reader.GetString(0));

        // Each DbSet<T> property of the context is mapped to its entity type in the model, so the
        // check follows the context without a hand-kept list of tables.
        var dbSets = typeof(PosLocalDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => context.Model.FindEntityType(p.PropertyType.GetGenericArguments()[0])!)
            .ToList();
        // The count pins the number of DbSet properties; adding or removing one changes this
        // number.
        Assert.Equal(11, dbSets.Count);
        foreach (var entity in dbSets)
        {
            Assert.Contains(entity.GetTableName()!, objects);
            foreach (var index in entity.GetIndexes())
                Assert.Contains(index.GetDatabaseName()!, objects);
        }
        // The migration matches the model as it stands.
        Assert.False(context.Database.HasPendingModelChanges());
    }

    /// <summary>
    /// Builds a pending event for one cash register; LeaderPin is filled so the sync test can see
    /// it cleared once the event is marked synced.
    /// </summary>
    private static LocalEvent NewEvent(string type, string aggregateId, long? sequence = null, int retries = 0) => new()
    {
        EventId = Guid.NewGuid().ToString(),
        AggregateId = aggregateId,
        AggregateType = "CashRegister",
        EventType = type,
        Payload = "{}",
        OccurredAt = DateTime.UtcNow,
        DeviceId = "dev",
        StoreId = "store",
        CashRegisterId = aggregateId,
        DeviceSequence = sequence,
        RetryCount = retries,
        LeaderPin = "1234"
    };

    [Fact]
    public async Task LocalEvents_AddedComeBackUnsyncedInDeviceOrder_AndMarkedSyncedLeaveTheQueue()
    {
        using var db = new TestDatabase();
        var repository = db.Scoped<ILocalEventRepository>();
        var second = NewEvent("CashMovementRecorded", "r1", sequence: 2);
        var first = NewEvent("CashRegisterOpened", "r1", sequence: 1);
        var exhausted = NewEvent("CashMovementRecorded", "r1", sequence: 3, retries: 5);
        // Stored out of sequence order (2, 1, 3) so the read below shows the queue is sorted by
        // DeviceSequence, not by insertion; the third event, with RetryCount 5, is expected to
        // stay out of the unsynced list.
        foreach (var e in new[] { second, first, exhausted }) await repository.AddEventAsync(e);

        var unsynced = await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync();
        Assert.Equal([first.EventId, second.EventId], unsynced.Select(e => e.EventId));
        Assert.All(unsynced, e => Assert.Null(e.SyncedAt));

        await repository.MarkEventsAsSyncedAsync([first.EventId]);

        var fresh = db.Scoped<ILocalEventRepository>();
        // After marking, only event 2 is left and the pending count agrees with the list.
        Assert.Equal([second.EventId], (await fresh.GetUnsyncedEventsAsync()).Select(e => e.EventId));
        Assert.Equal(1, await fresh.CountPendingEventsAsync());
        // Synced events stay readable by aggregate; the synced one now has a SyncedAt time and its
        // LeaderPin is null.
        var synced = (await fresh.GetEventsByAggregateAsync("r1", "CashRegister")).Single(e => e.EventId == first.EventId);
        Assert.NotNull(synced.SyncedAt);
        Assert.Null(synced.LeaderPin);
    }

    [Fact]
    public async Task HasUnsentCashRegisterOpen_IsTrueOnlyWhileThatRegistersOpenIsQueued()
    {
        using var db = new TestDatabase();
        var register = Guid.NewGuid().ToString();
        // Published as OpenCashRegisterViewModel publishes it: the register id is the aggregate id.
        var eventId = await db.Get<IEventPublisher>().PublishAsync(register, "CashRegister", "CashRegisterOpened", new { }, "store", register);
        var repository = db.Scoped<ILocalEventRepository>();

        // The check is keyed by the register id passed as aggregate id, so another register id
        // gives false.
        Assert.True(await repository.HasUnsentCashRegisterOpenAsync(register));
        Assert.False(await repository.HasUnsentCashRegisterOpenAsync(Guid.NewGuid().ToString()));

        await repository.MarkEventsAsSyncedAsync([eventId]);
        Assert.False(await db.Scoped<ILocalEventRepository>().HasUnsentCashRegisterOpenAsync(register));
    }

    [Fact]
    public async Task InstallationId_IsCreatedOnce_AndStampsThePublishersSequence()
    {
        using var db = new TestDatabase();
        // Two calls return the same id, so it is created on first use and then reused.
        var id = await db.Scoped<ILocalEventRepository>().GetOrCreateInstallationIdAsync();
        Assert.Equal(id, await db.Scoped<ILocalEventRepository>().GetOrCreateInstallationIdAsync());

        var publisher = db.Get<IEventPublisher>();
        await publisher.PublishAsync("a", "Order", "OrderCreated", new { }, "s", "r");
        await publisher.PublishAsync("b", "Order", "OrderCreated", new { }, "s", "r");

        var events = await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync();
        // The publisher numbers events 1 and 2 in publish order and stamps each with the
        // installation id.
        Assert.Equal([("a", 1L), ("b", 2L)], events.Select(e => (e.AggregateId, e.DeviceSequence!.Value)));
        Assert.All(events, e => Assert.Equal(id, e.DeviceInstallId));
    }

    private static LocalProduct Product(string id, string store, DateTime updatedAt, bool active = true) => new()
    {
        ProductId = id, Name = "P " + id, Sku = "SKU-" + id, BasePrice = 10m, ProductType = "Finished",
        StoreId = store, IsActive = active, ProductDataJson = "{}", UpdatedAt = updatedAt
    };

    /// <summary>
    /// Each barcode row gets a fresh random BarcodeId; the lookups below go by Code and StoreId.
    /// </summary>
    private static LocalBarcode Barcode(string code, string product, string store) => new()
    {
        BarcodeId = Guid.NewGuid().ToString(), Code = code, ProductId = product, StoreId = store
    };

    [Fact]
    public async Task FindBarcode_FindsTheCodeWithinItsStoreOnly()
    {
        using var db = new TestDatabase();
        var cache = db.Scoped<IProductCacheRepository>();
        // The same code in two stores, as each store's sync writes it.
        await cache.ReplaceProductBarcodesAsync(["pa"], [Barcode("789100", "pa", "A")]);
        await db.Scoped<IProductCacheRepository>().ReplaceProductBarcodesAsync(["pb"], [Barcode("789100", "pb", "B")]);

        var lookup = db.Scoped<IProductCacheRepository>();
        // The padded code still finds pa in store A, so surrounding spaces do not block the match.
        Assert.Equal("pa", (await lookup.FindBarcodeAsync(" 789100 ", "A"))?.ProductId);
        Assert.Equal("pb", (await lookup.FindBarcodeAsync("789100", "B"))?.ProductId);
        // Store C has no row for the code, and no row from another store is returned in its place.
        Assert.Null(await lookup.FindBarcodeAsync("789100", "C"));
    }

    [Fact]
    public async Task ReplaceProductBarcodes_ReplacesTheProductsCodes_AndMovesACodeBetweenProducts()
    {
        using var db = new TestDatabase();
        // Starting state: p1 owns 111 and 222, p2 owns 333, all in store A.
        await db.Scoped<IProductCacheRepository>().ReplaceProductBarcodesAsync(["p1", "p2"],
            [Barcode("111", "p1", "A"), Barcode("222", "p1", "A"), Barcode("333", "p2", "A")]);

        // p1 now has only 444, and 333 moved from p2 to p1.
        await db.Scoped<IProductCacheRepository>().ReplaceProductBarcodesAsync(["p1"],
            [Barcode("444", "p1", "A"), Barcode("333", "p1", "A")]);

        var lookup = db.Scoped<IProductCacheRepository>();
        // 111 and 222 belonged to p1 and were not resent, so replacing p1's codes deleted them.
        Assert.Null(await lookup.FindBarcodeAsync("111", "A"));
        Assert.Null(await lookup.FindBarcodeAsync("222", "A"));
        Assert.Equal("p1", (await lookup.FindBarcodeAsync("444", "A"))?.ProductId);
        // 333 now resolves to p1 even though p2 was not in the replaced list, so the code was
        // taken over from p2.
        Assert.Equal("p1", (await lookup.FindBarcodeAsync("333", "A"))?.ProductId);
    }

    [Fact]
    public async Task ProductCacheStamp_ChangesWhenAProductOfTheStoreChanges()
    {
        using var db = new TestDatabase();
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        await db.Scoped<IProductCacheRepository>().UpsertProductsAsync([Product("p1", "A", t0), Product("p2", "A", t0.AddMinutes(5))]);
        async Task<ProductCacheStamp> Stamp() => await db.Scoped<IProductCacheRepository>().GetProductCacheStampAsync("A");

        var initial = await Stamp();
        // The stamp pairs store A's product count with its latest UpdatedAt: two products, newest
        // at t0 plus 5 minutes.
        Assert.Equal(new ProductCacheStamp(2, t0.AddMinutes(5)), initial);

        await db.Scoped<IProductCacheRepository>().UpsertProductAsync(Product("p9", "B", t0.AddHours(1)));
        // A product written to store B leaves store A's stamp unchanged.
        Assert.Equal(initial, await Stamp());

        await db.Scoped<IProductCacheRepository>().UpsertProductAsync(Product("p1", "A", t0.AddMinutes(7)));
        var edited = await Stamp();
        // Editing p1 to t0 plus 7 keeps the count at 2 and moves the latest time forward.
        Assert.Equal(new ProductCacheStamp(2, t0.AddMinutes(7)), edited);

        await db.Scoped<IProductCacheRepository>().UpsertProductAsync(Product("p2", "A", t0.AddMinutes(5), active: false));
        // Deactivating p2 drops the count to 1, while the latest time stays at t0 plus 7, which is
        // p1's.
        Assert.Equal(new ProductCacheStamp(1, t0.AddMinutes(7)), await Stamp());
    }

    private static LocalPaymentMethod Method(string id, string store, string name = "Pix", bool active = true) => new()
    {
        PaymentMethodId = id, StoreId = store, DisplayName = name, IsActive = active, UpdatedAt = DateTime.UtcNow
    };

    [Fact]
    public async Task ReconcileStore_RemovesWhatTheServerNoLongerSends_AndLeavesOtherStores()
    {
        using var db = new TestDatabase();
        await db.Scoped<IPaymentMethodCacheRepository>().UpsertManyAsync(
            [Method("m1", "A"), Method("m2", "A"), Method("m3", "A"), Method("m9", "B")]);

        await db.Scoped<IPaymentMethodCacheRepository>().ReconcileStoreAsync("A",
            [Method("m1", "A", "Pix loja"), Method("m3", "A", active: false), Method("m4", "A", "Crédito")]);

        var repository = db.Scoped<IPaymentMethodCacheRepository>();
        var storeA = (await repository.ListByStoreAsync("A")).OrderBy(m => m.PaymentMethodId).ToList();
        // m2 is gone because it was not sent, and m3 is not listed after arriving inactive.
        Assert.Equal([("m1", "Pix loja"), ("m4", "Crédito")], storeA.Select(m => (m.PaymentMethodId, m.DisplayName)));
        // Store B's m9 survives the reconcile of store A.
        Assert.Single(await repository.ListByStoreAsync("B"));
    }

    [Fact]
    public async Task FiscalDocuments_UpsertKeepsTheNewest_AndReadByOrderIds()
    {
        using var db = new TestDatabase();
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        LocalFiscalDocument Doc(string order, string status, DateTime at) =>
            new() { OrderId = order, FiscalDocumentId = "fd-" + order, Status = status, UpdatedAt = at };
        await db.Scoped<IFiscalDocumentCacheRepository>().UpsertAsync([Doc("o1", "Pending", t0), Doc("o2", "Pending", t0)]);

        // o1 arrives newer (Authorized, one minute later) and replaces the stored row; o2 arrives
        // older (Failed, one minute earlier) and is ignored.
        await db.Scoped<IFiscalDocumentCacheRepository>().UpsertAsync([Doc("o1", "Authorized", t0.AddMinutes(1)), Doc("o2", "Failed", t0.AddMinutes(-1))]);

        // Duplicate and unknown ids in the request are accepted: the result holds one entry per
        // stored order, keyed by OrderId, and o3 is absent.
        var documents = await db.Scoped<IFiscalDocumentCacheRepository>().GetByOrderIdsAsync(["o1", "o2", "o1", "o3"]);
        Assert.Equal(2, documents.Count);
        Assert.Equal("Authorized", documents["o1"].Status);
        Assert.Equal("Pending", documents["o2"].Status);

        // Two versions of one new order in the same batch: the newer one is kept.
        await db.Scoped<IFiscalDocumentCacheRepository>().UpsertAsync([Doc("o3", "Pending", t0), Doc("o3", "Authorized", t0.AddMinutes(1))]);
        Assert.Equal("Authorized", (await db.Scoped<IFiscalDocumentCacheRepository>().GetByOrderIdAsync("o3"))?.Status);
    }
}
