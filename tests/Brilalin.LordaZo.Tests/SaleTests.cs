/*
 * Drives the order service with a cart built the way the sale screen builds it, and checks the
 * OrderCreated and OrderCancelled events it leaves in the local outbox; the last test rebuilds the
 * printed receipt and kitchen ticket from that stored payload. The static products and the Cart
 * and Payments factories are shared. The cart totals 98.5, which the two payments cover exactly,
 * and the product ids let the reprint test look names back up in a small catalog. OpenRegister
 * must run before any order call, since the service reads the store, register, terminal and user
 * ids from the session; without a register, both calls throw and nothing is published.
 */
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Tests.Support;

namespace Brilalin.LordaZo.Tests;

public class SaleTests
{
    /// <summary>
    /// Static, so its Guid is the same in Cart and in the assertions of one run; its one packaging
    /// adds 1.50 to each unit.
    /// </summary>
    internal static readonly ProductDetailDto Burger = new()
    {
        Id = Guid.NewGuid(), Name = "X-Burger", Sku = "XB", Price = 20m, ProductType = "Finished",
        ProductPackagings = [new() { Id = Guid.NewGuid(), ChargeAmount = 1.5m }]
    };
    internal static readonly ProductDetailDto Combo = new() { Id = Guid.NewGuid(), Name = "Combo", Sku = "CB", Price = 30m, ProductType = "Combo" };
    internal static readonly ProductDetailDto Drink = new() { Id = Guid.NewGuid(), Name = "Refri", Sku = "RF", Price = 6m, ProductType = "Finished" };
    internal static readonly ProductDetailDto Water = new() { Id = Guid.NewGuid(), Name = "Agua", Sku = "AG", Price = 5m, ProductType = "Finished" };

    /// <summary>
    /// Each call makes a new addon with its own product id, priced per unit and taken the given
    /// number of times.
    /// </summary>
    private static SelectedAddonItem Addon(string name, decimal price, int quantity) => new()
    {
        Addon = new ProductAddonDto { AddonProductId = Guid.NewGuid(), AddonProductName = name, AdditionalPrice = price },
        Quantity = quantity
    };

    /// <summary>A cart as the sale screen builds it: 2 burgers (Grande, 2x bacon, packaging), a combo, a water.</summary>
    internal static List<CartItemDto> Cart() =>
    [
        CartItemDto.FromProductDetailWithAddons(Burger,
            new RecipeVariationDto { Id = Guid.NewGuid(), VariationType = "Size", VariationValue = "Grande", PriceAdjustment = 4m },
            new AddonSelectionResult { SelectedAddons = [Addon("Bacon", 3m, 2)] },
            new PackagingSelectionResult { SelectedPackagings = [Burger.ProductPackagings[0]] }, quantity: 2),
        CartItemDto.FromCombo(Combo,
        [
            new ComboComponentSelection
            {
                // The variation is fixed and carries a +2 adjustment; the order keeps the Lata
                // choice with adjustment 0, so the reprinted combo price is 30 + 0.50 for gelo =
                // 30.50.
                ComboItemId = Guid.NewGuid(), ComponentProductId = Drink.Id, ProductName = "Refri", VariationIsFixed = true,
                SelectedVariation = new RecipeVariationDto { Id = Guid.NewGuid(), VariationType = "Size", VariationValue = "Lata", PriceAdjustment = 2m },
                SelectedAddons = [Addon("Gelo", 0.5m, 1)]
            }
        ]),
        CartItemDto.FromProductDetail(Water)
    ];

    /// <summary>
    /// Pix 50 plus cash 48.5 equals the cart's 98.5, which is 2 x 31.50 + 30.50 + 5.
    /// </summary>
    internal static List<PaymentData> Payments() =>
    [
        new() { PaymentMethodId = Guid.NewGuid(), Method = "Pix", Amount = 50m },
        new() { PaymentMethodId = Guid.NewGuid(), Method = "Dinheiro", Amount = 48.5m }
    ];

    /// <summary>
    /// Fills every id the order service reads from the session; one test then nulls CashRegisterId
    /// to get the case with no open register.
    /// </summary>
    internal static ISessionService OpenRegister(TestDatabase db)
    {
        var session = db.Get<ISessionService>();
        session.StoreId = Guid.NewGuid();
        session.CashRegisterId = Guid.NewGuid();
        session.PosTerminalId = Guid.NewGuid();
        session.UserId = Guid.NewGuid();
        return session;
    }

    /// <summary>
    /// Fails unless exactly one unsynced event has this type, and returns that event.
    /// </summary>
    internal static async Task<LocalEvent> SingleEvent(TestDatabase db, string type) =>
        Assert.Single(await db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync(), e => e.EventType == type);

    [Fact]
    public async Task ASalePaidInTwoMethods_BecomesOneOrderCreatedEventWithTheCartAsGiven()
    {
        using var db = new TestDatabase();
        var session = OpenRegister(db);
        var cart = Cart();

        var orderId = await db.Get<IOrderService>().CreateOrderAsync(cart, Payments(), emitFiscalDocument: true);

        var evt = await SingleEvent(db, "OrderCreated");
        Assert.Equal((orderId.ToString(), "Order"), (evt.AggregateId, evt.AggregateType));
        Assert.Equal((session.StoreId.ToString(), session.CashRegisterId.ToString()), (evt.StoreId, evt.CashRegisterId));
        // This is the first event of a fresh database, so the device sequence starts at 1.
        Assert.Equal(1, evt.DeviceSequence);
        var payload = JsonSerializer.Deserialize<OrderCreatedEventPayload>(evt.Payload)!;
        Assert.Equal((session.PosTerminalId, session.UserId!.Value, true), (payload.Order.PosTerminalId, payload.Order.CashierId, payload.Order.EmitFiscalDocument));
        Assert.Equal([("Pix", 50m), ("Dinheiro", 48.5m)], payload.Payments.Select(p => (p.Method, p.Amount)));

        var items = payload.Order.OrderItems;
        // ProductBasePrice is the catalog price without variation, addons or packaging: the burger
        // stays 20 although its unit price is 31.50.
        Assert.Equal([(Burger.Id, 2, 20m), (Combo.Id, 1, 30m), (Water.Id, 1, 5m)], items.Select(i => (i.ProductId, i.Quantity, i.ProductBasePrice)));
        Assert.Equal(("Grande", 4m), (items[0].Variation!.VariationValue, items[0].Variation!.PriceAdjustment));
        var bacon = Assert.Single(items[0].Addons!);
        // An addon the cashier picked is Optional, and its effective price equals its base price
        // of 3.
        Assert.Equal(("Bacon", 3m, 3m, 2, "Optional"), (bacon.Name, bacon.BasePrice, bacon.EffectivePrice, bacon.Quantity, bacon.InclusionType));
        Assert.Equal([Burger.ProductPackagings[0].Id], items[0].SelectedPackagingIds!);
        var component = Assert.Single(items[1].ComboComponents!);
        // A fixed-price combo keeps the chosen variation but not its price adjustment.
        Assert.Equal((Drink.Id, "Lata", 0m), (component.FinishedProductId, component.Variation!.VariationValue, component.Variation.PriceAdjustment));
        Assert.Equal("Gelo", Assert.Single(component.Addons!).Name);
        Assert.Null(items[2].Addons);
        // A plain product sends null addon and combo lists, not empty ones.
        Assert.Null(items[2].ComboComponents);
    }

    [Fact]
    public async Task Cancel_RecordsAnOrderCancelledEventForTheOrder()
    {
        using var db = new TestDatabase();
        var session = OpenRegister(db);
        var orderId = await db.Get<IOrderService>().CreateOrderAsync(Cart(), Payments());

        await db.Get<IOrderService>().CancelOrderAsync(orderId, "Cliente desistiu", returnToStock: false);

        var evt = await SingleEvent(db, "OrderCancelled");
        // The cancellation follows the OrderCreated event, so it is the device's second event.
        Assert.Equal((orderId.ToString(), "Order", 2L), (evt.AggregateId, evt.AggregateType, evt.DeviceSequence!.Value));
        var payload = JsonSerializer.Deserialize<OrderCancelledEventPayload>(evt.Payload)!;
        // returnToStock: false maps to the KeepConsumed stock policy, and the session's user id is
        // recorded as the one who cancelled.
        Assert.Equal((orderId.ToString(), "Cliente desistiu", session.UserId.ToString(), "KeepConsumed"),
            (payload.OrderId, payload.Reason, payload.CancelledById, payload.StockPolicy));
    }

    [Fact]
    public void CancellingASaleWhoseNfceIsBeingIssued_ShowsTheStillBeingIssuedNotice()
    {
        // Called with null for the extra detail and the current time; an issuance in progress
        // gives a warning, not a danger notice.
        var notice = Brilalin.LordaZo.Features.History.SaleCancellationNotice.For(
            Brilalin.LordaZo.Features.History.FiscalSaleStatus.InProgress, null, DateTime.UtcNow);

        Assert.Equal((false, "A NFC-e desta venda ainda está sendo emitida"), (notice!.IsDanger, notice.Title));
    }

    [Fact]
    public async Task WithoutAnOpenRegister_NothingIsPublished()
    {
        using var db = new TestDatabase();
        var session = OpenRegister(db);
        // Every other session id stays set, so the missing register alone decides the outcome.
        session.CashRegisterId = null;

        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IOrderService>().CreateOrderAsync(Cart(), Payments()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IOrderService>().CancelOrderAsync(Guid.NewGuid(), "x"));

        // Neither call left an event in the outbox.
        Assert.Equal(0, await db.Scoped<ILocalEventRepository>().CountPendingEventsAsync());
    }

    [Fact]
    public async Task SaleReprint_RebuildsTheReceiptAndKitchenTicketFromTheOutboxPayload()
    {
        using var db = new TestDatabase();
        OpenRegister(db);
        var orderId = await db.Get<IOrderService>().CreateOrderAsync(Cart(), Payments());
        var evt = await SingleEvent(db, "OrderCreated");
        var payload = JsonSerializer.Deserialize<OrderCreatedEventPayload>(evt.Payload)!;
        // The reprint gets product data only through this lookup by id, which is why the shared
        // static products are used here.
        var catalog = new[] { Burger, Combo, Drink, Water }.ToDictionary(p => p.Id);

        var receipt = SaleReprint.BuildSalesReceipt(payload, evt.AggregateId, evt.OccurredAt,
            new SalesReceiptData { StoreName = "Loja Centro", CashierName = "Ana" },
            payload.Payments.Select(p => new SalesReceiptPayment { Method = p.Method, Amount = p.Amount }),
            id => catalog.GetValueOrDefault(id));
        var ticket = SaleReprint.BuildKitchenTicket(payload, evt.AggregateId, evt.OccurredAt, "Loja Centro", id => catalog.GetValueOrDefault(id));

        // The printed order number is the first eight characters of the order Guid, upper-cased.
        var number = orderId.ToString()[..8].ToUpperInvariant();
        Assert.Equal((number, "Loja Centro", "Ana"), (receipt.OrderNumber, receipt.StoreName, receipt.CashierName));
        // Unit prices are the cart's: 20 + 4 + 2x3 + 1.50 packaging; 30 + 0.50 gelo; 5.
        Assert.Equal([(31.5m, 63m), (30.5m, 30.5m), (5m, 5m)], receipt.Items.Select(i => (i.UnitPrice, i.TotalPrice)));
        Assert.Equal((98.5m, 98.5m), (receipt.SubTotal, receipt.Total));
        Assert.Equal(["Bacon x2"], receipt.Items[0].Addons!);
        Assert.Equal(number, ticket.OrderNumber);
        // Variation text comes from the order item's own variation; the combo's fixed Lata appears
        // inside its component line, not as the combo's variation text.
        Assert.Equal([("X-Burger", 2, "Grande"), ("Combo", 1, null), ("Agua", 1, null)],
            ticket.Items.Select(i => (i.ProductName, i.Quantity, i.VariationText)));
        // A component line names the product followed by its variation and addons in parentheses,
        // with each addon prefixed by +.
        Assert.Equal(["Refri (Lata, +Gelo)"], ticket.Items[1].ComboComponents!);
    }
}
