/*
 * Tests the delivery board, table tabs, kitchen display and recipe cache against a fake backend
 * whose routes are scripted per test. The constructor's session supplies the store, terminal,
 * user, register id and store name that the services read. The larger flows chain services:
 * polling, accepting and advancing a delivery order leads the intake service to print its sale
 * ticket and acknowledge it once, and an open tab becomes a cart, then a local sale, then a bill
 * call. Pure helpers such as DeliveryBoard and KitchenBoard are checked directly with hand-built
 * DTOs.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Delivery;
using Brilalin.LordaZo.Core.Kitchen;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Recipes;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace Brilalin.LordaZo.Tests;

public class DeliveryTablesKitchenTests : IDisposable
{
    private static readonly Guid StoreId = Guid.NewGuid();
    private static readonly Guid TerminalId = Guid.NewGuid();
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Registers each service under test as a singleton on top of what TestDatabase already
    /// provides.
    /// </summary>
    private readonly TestDatabase _db = new(services =>
    {
        services.AddSingleton<IPrintService, PrintService>();
        services.AddSingleton<IDeliveryService, DeliveryService>();
        services.AddSingleton<IDeliverySaleIntakeService, DeliverySaleIntakeService>();
        services.AddSingleton<ITableOrderingService, TableOrderingService>();
        services.AddSingleton<IKitchenDisplayService, KitchenDisplayService>();
        services.AddSingleton<IRecipeBookService, RecipeBookService>();
    });

    public DeliveryTablesKitchenTests()
    {
        var session = _db.Get<ISessionService>();
        session.StoreId = StoreId;
        session.PosTerminalId = TerminalId;
        session.UserId = Guid.NewGuid();
        // A register id is set so the table test can create a sale without opening a register
        // first.
        session.CashRegisterId = Guid.NewGuid();
        session.StoreName = "Loja";
    }

    public void Dispose() => _db.Dispose();

    private FakeBackendHandler Backend => _db.Backend.Handler;

    [Fact]
    public async Task A_delivery_order_is_polled_accepted_advanced_and_its_sale_ticket_printed()
    {
        var deliveryId = Guid.NewGuid();
        var saleId = Guid.NewGuid();
        // Builds the order in a given status. OrderId stays null only while Received, since the
        // sale exists once the order is accepted.
        DeliveryOrderDto Order(string status) => new()
        {
            DeliveryOrderId = deliveryId, StoreId = StoreId, Channel = DeliveryOrderChannels.OwnMenu,
            DisplayId = "42", Status = status, OrderType = "Delivery", DeliveryFee = 7m, CreatedAt = DateTime.UtcNow,
            OrderId = status == DeliveryOrderStatuses.Received ? null : saleId
        };
        // The queue poll returns the order as Received. Accept and advance then return it as
        // Accepted and Ready.
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/queue/poll", HttpStatusCode.OK,
            new DeliveryQueueDto { Orders = [Order(DeliveryOrderStatuses.Received)] });
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/orders/{deliveryId}/accept", HttpStatusCode.OK, Order(DeliveryOrderStatuses.Accepted));
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/orders/{deliveryId}/advance", HttpStatusCode.OK, Order(DeliveryOrderStatuses.Ready));
        // The terminal feed holds the order's sale: two burgers with a subtotal of 43, bacon as an
        // addon, a fee of 7, and a cash payment of 50 for change of 100. The intake service prints
        // the ticket from this entry.
        Backend.On(HttpMethod.Get, $"/{StoreId}/delivery/terminal-feed", HttpStatusCode.OK, new TerminalFeedDto
        {
            Orders = [new TerminalFeedEntryDto
            {
                DeliveryOrderId = deliveryId, Channel = DeliveryOrderChannels.OwnMenu, DisplayId = "42",
                OrderType = "Delivery", CustomerName = "Bia", DeliveryAddress = "Rua A, 10", DeliveryFee = 7m,
                Payments = [new DeliveryOrderPaymentDto { Method = "CASH", Amount = 50m, ChangeFor = 100m, ChangeAmount = 50m, Description = "Dinheiro" }],
                Order = new OrderResultDto
                {
                    OrderId = saleId, OrderNumber = "S-42", OrderDate = DateTime.UtcNow, DeliveryFee = 7m,
                    OrderItems = [new OrderResultItemDto
                    {
                        ProductSnapshot = new() { Name = "Hamburguer" }, Quantity = 2, Subtotal = 43m,
                        AddonSnapshots = [new() { Name = "Bacon", Quantity = 2 }]
                    }]
                }
            }]
        });
        // The ack route is scripted so the test can count how often the intake service confirms
        // the sale.
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/orders/{saleId}/terminal-ack", HttpStatusCode.OK, new { });
        using var printer = new TestPrinter();
        var settings = printer.Settings;
        // Kitchen copies are off: the ticket prints only because the order was accepted here.
        settings.KitchenTicketEnabled = false;
        _db.Get<ISessionService>().PrinterSettings = settings;
        var delivery = _db.Get<IDeliveryService>();
        var intake = _db.Get<IDeliverySaleIntakeService>();

        var queued = (await delivery.PollQueueAsync(StoreId))!.Orders.Single();
        // A Received order belongs in the new-orders column.
        Assert.Equal(DeliveryBoard.ColumnNew, DeliveryBoard.ColumnFor(queued.Status));
        var (accepted, acceptError) = await delivery.AcceptAsync(StoreId, deliveryId);
        // Marks the order as accepted on this terminal, which lets the intake service print its
        // ticket while kitchen copies are off.
        intake.MarkAcceptedHere(deliveryId);
        // NextStep of Accepted is Ready, so the advance body must carry "step":"Ready".
        var (advanced, _) = await delivery.AdvanceAsync(StoreId, deliveryId, DeliveryBoard.NextStep(accepted!.Status)!);

        Assert.Null(acceptError);
        Assert.Equal(DeliveryOrderStatuses.Ready, advanced!.Status);
        Assert.Contains("\"step\":\"Ready\"", Backend.RequestsTo($"/{StoreId}/delivery/orders/{deliveryId}/advance").Single().Body);
        // The first pass processes the one feed entry and prints it.
        Assert.Equal(1, await intake.ProcessAsync());
        var ticket = await printer.ReceivedLinesAsync();
        Assert.Contains("Hamburguer", ticket);
        // The unit price comes from the subtotal: 43 / 2 = 21,50, printed after "2x" with the line
        // total R$ 43,00 at the end.
        Assert.Contains(ticket, l => l.Contains("2x  R$ 21,50") && l.EndsWith("R$ 43,00"));
        Assert.Contains("  + 2x Bacon", ticket);
        Assert.Contains(ticket, l => l.StartsWith("TAXA ENTREGA:") && l.EndsWith("R$ 7,00"));
        // The change line uses ChangeAmount: 100 given for a 50 payment gives R$ 50,00.
        Assert.Contains("  Levar R$ 50,00 de troco", ticket);
        // A second pass finds nothing new, and the ack was posted only once, so a processed entry
        // is not printed twice.
        Assert.Equal(0, await intake.ProcessAsync());
        Assert.Single(Backend.RequestsTo($"/{StoreId}/delivery/orders/{saleId}/terminal-ack"));
    }

    [Fact]
    public async Task A_refused_delivery_step_returns_the_servers_message()
    {
        var id = Guid.NewGuid();
        // A problem-details body yields its detail text as the error. A 401 with an empty body
        // yields the session-expired message instead.
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/orders/{id}/reject", HttpStatusCode.Conflict,
            """{"title":"Conflito","detail":"Pedido já aceito por outro terminal."}""");
        Backend.On(HttpMethod.Post, $"/{StoreId}/delivery/orders/{id}/cancel", HttpStatusCode.Unauthorized, "");

        var (_, rejectError) = await _db.Get<IDeliveryService>().RejectAsync(StoreId, id, "sem entregador");
        var (_, cancelError) = await _db.Get<IDeliveryService>().CancelAsync(StoreId, id, "cliente desistiu");

        Assert.Equal("Pedido já aceito por outro terminal.", rejectError);
        Assert.Equal("Sessão expirada. Faça login novamente.", cancelError);
    }

    /// <summary>
    /// Each row gives the status, its board column, its next step, and whether it can be rejected
    /// or cancelled. Received and Accepting sit in New and can only be rejected. Accepted, Ready
    /// and Dispatched each advance one step and can be cancelled. Concluded and Cancelled have no
    /// column and no actions.
    /// </summary>
    [Theory]
    [InlineData(DeliveryOrderStatuses.Received, DeliveryBoard.ColumnNew, null, true, false)]
    [InlineData(DeliveryOrderStatuses.Accepting, DeliveryBoard.ColumnNew, null, true, false)]
    [InlineData(DeliveryOrderStatuses.Accepted, DeliveryBoard.ColumnPreparing, DeliveryOrderStatuses.Ready, false, true)]
    [InlineData(DeliveryOrderStatuses.Ready, DeliveryBoard.ColumnReady, DeliveryOrderStatuses.Dispatched, false, true)]
    [InlineData(DeliveryOrderStatuses.Dispatched, DeliveryBoard.ColumnOnTheWay, DeliveryOrderStatuses.Concluded, false, true)]
    [InlineData(DeliveryOrderStatuses.Concluded, null, null, false, false)]
    [InlineData(DeliveryOrderStatuses.Cancelled, null, null, false, false)]
    public void DeliveryBoard_places_each_status_in_its_column_with_its_next_step(
        string status, string? column, string? next, bool canReject, bool canCancel)
    {
        Assert.Equal(column, DeliveryBoard.ColumnFor(status));
        Assert.Equal(next, DeliveryBoard.NextStep(status));
        Assert.Equal((canReject, canCancel), (DeliveryBoard.CanReject(status), DeliveryBoard.CanCancel(status)));
    }

    [Fact]
    public void DeliveryBoard_warns_of_each_consequence_of_a_cancel_and_times_from_the_acceptance()
    {
        var now = DateTime.UtcNow;
        // Accepted 65.5 minutes ago, created 90 ago, paid in advance by Pix, with a linked sale
        // and scheduled two hours ahead.
        var order = new DeliveryOrderDto
        {
            Status = DeliveryOrderStatuses.Accepted, Channel = DeliveryOrderChannels.OwnMenu, OrderId = Guid.NewGuid(),
            CreatedAt = now.AddMinutes(-90), AcceptedAt = now.AddMinutes(-65.5),
            Payments = [new() { Method = "PIX", IsPrepaid = true }], ScheduledFor = now.AddHours(2)
        };

        // This order has both a linked sale and a prepaid payment and gets two warnings. A bare
        // order with neither gets none.
        Assert.Equal(2, DeliveryBoard.CancellationConsequences(order).Count);
        Assert.Empty(DeliveryBoard.CancellationConsequences(new DeliveryOrderDto { Channel = DeliveryOrderChannels.OwnMenu }));
        // Elapsed time counts from AcceptedAt, not CreatedAt (90 would read 1h30). 65.5 minutes
        // becomes 65 whole minutes, shown as 1h05.
        Assert.Equal("1h05", DeliveryBoard.ElapsedLabel(DeliveryBoard.ElapsedMinutes(order, now)));
        Assert.True(DeliveryBoard.IsScheduled(order));
        Assert.Equal("Pago online", DeliveryBoard.PaymentSummary(order));
        // A Ready order with no OrderId is reported as missing its sale.
        Assert.True(DeliveryBoard.IsMissingSale(new DeliveryOrderDto { Status = DeliveryOrderStatuses.Ready }));
    }

    [Fact]
    public async Task Pausing_a_product_and_an_addon_puts_the_duration_on_their_routes()
    {
        var productId = Guid.NewGuid();
        var addonId = Guid.NewGuid();
        // Products pause under their menu route and addons under their own route. Both take a PUT.
        Backend.On(HttpMethod.Put, $"/{StoreId}/products/{productId}/menu/sold-out", HttpStatusCode.OK,
            new MenuPauseResultDto { IsSoldOut = true, IsIndefinite = true });
        Backend.On(HttpMethod.Put, $"/{StoreId}/addons/{addonId}/sold-out", HttpStatusCode.OK,
            new MenuPauseResultDto { IsSoldOut = false });
        var delivery = _db.Get<IDeliveryService>();

        var product = await delivery.SetProductSoldOutAsync(StoreId, productId, true, MenuPauseDuration.Indefinite);
        // No duration is passed here, and the body shows it defaults to Today.
        var addon = await delivery.SetAddonSoldOutAsync(StoreId, addonId, false);

        Assert.True(product!.IsIndefinite);
        Assert.False(addon!.IsSoldOut);
        Assert.Equal("""{"soldOut":true,"duration":"Indefinite"}""", Backend.RequestsTo($"/{StoreId}/products/{productId}/menu/sold-out").Single().Body);
        Assert.Equal("""{"soldOut":false,"duration":"Today"}""", Backend.RequestsTo($"/{StoreId}/addons/{addonId}/sold-out").Single().Body);
        // No reply is scripted for this addon id, and the call returns null rather than throwing.
        Assert.Null(await delivery.SetAddonSoldOutAsync(StoreId, Guid.NewGuid(), true));
    }

    [Fact]
    public async Task A_table_tab_is_billed_into_one_sale_with_the_chosen_orders()
    {
        // Both products go into the local cache, because BuildCartAsync rebuilds the cart items
        // from cached products.
        var juice = Product("Suco", 8m);
        var toast = Product("Misto", 12m);
        await _db.Scoped<IProductCacheRepository>().UpsertProductsAsync([juice.Local, toast.Local]);
        var tabId = Guid.NewGuid();
        // Builds a sent order with one item whose SelectionJson mirrors the product, price and
        // quantity, the data the cart is rebuilt from.
        TableOrderDto Round(ProductDetailDto product, int quantity) => new()
        {
            OrderId = Guid.NewGuid(), TabId = tabId, TableNumber = 5, Status = TableOrderDto.StatusSent,
            Items = [new() { ProductId = product.Id, ProductName = product.Name, Quantity = quantity, UnitPrice = product.Price,
                LineTotal = product.Price * quantity,
                SelectionJson = JsonSerializer.Serialize(new { productId = product.Id, productName = product.Name, productBasePrice = product.Price, quantity }) }]
        };
        // 2 juices at 8 plus 1 toast at 12 give 16 + 12 = 28, matching the single Pix payment of
        // 28.
        var tab = new TableTabDto { TabId = tabId, StoreId = StoreId, TableNumber = 5, Status = "Open", Orders = [Round(juice.Detail, 2), Round(toast.Detail, 1)] };
        Backend.On(HttpMethod.Get, $"/{StoreId}/table-tabs/open", HttpStatusCode.OK, new[] { tab });
        Backend.On(HttpMethod.Post, $"/{StoreId}/table-tabs/{tabId}/bill", HttpStatusCode.OK,
            new BillTableTabResultDto { TabId = tabId, Status = "Closed", BilledOrderCount = 2 });
        var tables = _db.Get<ITableOrderingService>();

        var open = (await tables.GetOpenTabsAsync(StoreId)).Single();
        var cart = await tables.BuildCartAsync(open);
        // The link carries the tab, table number and the order ids that went into the cart. It is
        // passed to both the sale and the bill so they refer to the same orders.
        var link = new TableSaleLink(tabId, open.TableNumber, cart.OrderIds);
        var saleId = await _db.Get<IOrderService>().CreateOrderAsync(cart.Items,
            [new PaymentData { Method = "Pix", Amount = 28m }], false, 0m, null, link);
        // Billing runs after the sale exists, because the bill body names the sale id.
        var (billed, error) = await tables.BillAsync(StoreId, tabId, saleId, link.TableOrderIds);

        Assert.Null(error);
        Assert.Equal(2, billed!.BilledOrderCount);
        Assert.Empty(cart.Missing);
        Assert.Equal(28m, cart.Items.Sum(i => i.Subtotal));
        // The sale is the only unsynced event, and its payload keeps the tab id and every table
        // order id.
        var sale = JsonSerializer.Deserialize<OrderCreatedEventPayload>(
            (await _db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync()).Single().Payload)!;
        Assert.Equal(tabId, sale.Order.TableTabId);
        Assert.Equal(open.Orders.Select(o => o.OrderId), sale.Order.TableOrderIds!);
        var posted = JsonDocument.Parse(Backend.RequestsTo($"/{StoreId}/table-tabs/{tabId}/bill").Single().Body).RootElement;
        Assert.Equal(saleId, posted.GetProperty("saleOrderId").GetGuid());
        Assert.Equal(2, posted.GetProperty("orderIds").GetArrayLength());
    }

    [Fact]
    public async Task Cancelling_a_table_tab_without_the_pin_is_refused_with_the_servers_reason()
    {
        var tabId = Guid.NewGuid();
        Backend.On(HttpMethod.Post, $"/{StoreId}/table-tabs/{tabId}/cancel", HttpStatusCode.Forbidden,
            """{"detail":"PIN do líder inválido."}""");

        // An empty PIN is sent as is. The 403 detail comes back as the error, and the reason still
        // appears in the request body.
        var (tab, error) = await _db.Get<ITableOrderingService>().CancelAsync(StoreId, tabId, "cliente foi embora", "");

        Assert.Null(tab);
        Assert.Equal("PIN do líder inválido.", error);
        Assert.Contains("\"reason\":\"cliente foi embora\"", Backend.RequestsTo($"/{StoreId}/table-tabs/{tabId}/cancel").Single().Body);
    }

    [Fact]
    public async Task A_kitchen_ticket_moves_on_is_refused_when_stale_and_is_dismissed()
    {
        var ticketId = Guid.NewGuid();
        var ticket = new KitchenTicketDto { TicketId = ticketId, Status = KitchenTicketStatuses.Pending, Source = KitchenTicketSources.Counter };
        var route = $"/{StoreId}/kitchen/tickets/{ticketId}/status";
        Backend.On(HttpMethod.Get, $"/{StoreId}/kitchen/board", HttpStatusCode.OK, new KitchenBoardDto { Tickets = [ticket] });
        // The same route answers OK first and Conflict second, so the repeated change with the old
        // expected status is the stale one.
        Backend.On(HttpMethod.Post, route, HttpStatusCode.OK, new KitchenTicketDto { TicketId = ticketId, Status = KitchenTicketStatuses.Preparing });
        Backend.On(HttpMethod.Post, route, HttpStatusCode.Conflict, """{"detail":"O ticket já mudou de etapa."}""");
        Backend.On(HttpMethod.Post, $"/{StoreId}/kitchen/tickets/{ticketId}/dismiss", HttpStatusCode.OK,
            new KitchenTicketDto { TicketId = ticketId, Status = KitchenTicketStatuses.Delivered });
        var kitchen = _db.Get<IKitchenDisplayService>();

        var board = (await kitchen.GetBoardAsync(StoreId))!;
        // NextAction of Pending gives the step whose To is Preparing.
        var step = KitchenBoard.NextAction(board.Tickets.Single().Status)!;
        var (moved, _) = await kitchen.ChangeStatusAsync(StoreId, ticketId, KitchenTicketStatuses.Pending, step.To);
        var (stale, error) = await kitchen.ChangeStatusAsync(StoreId, ticketId, KitchenTicketStatuses.Pending, step.To);
        var (dismissed, _) = await kitchen.DismissAsync(StoreId, ticketId);

        Assert.Equal(KitchenTicketStatuses.Preparing, moved!.Status);
        Assert.Null(stale);
        Assert.Equal("O ticket já mudou de etapa.", error);
        // Applying a dismissed ticket removes it from the board's list, which leaves it empty.
        Assert.Empty(KitchenBoard.ApplyTicket(board.Tickets, dismissed!, dismissed: true));
        // The status change sends the status the terminal last saw, which the server checks to
        // detect stale moves.
        Assert.Contains("\"expectedStatus\":\"Pending\"", Backend.RequestsTo(route)[0].Body);
    }

    [Fact]
    public void KitchenBoard_groups_open_tickets_by_column_and_source_and_rates_the_wait()
    {
        var t0 = DateTime.UtcNow;
        // Builds a ticket received the given number of minutes before t0.
        KitchenTicketDto T(string status, string source, int minutesAgo) => new()
        {
            TicketId = Guid.NewGuid(), Status = status, Source = source, ReceivedAt = t0.AddMinutes(-minutesAgo)
        };
        var tickets = new[]
        {
            T(KitchenTicketStatuses.Pending, KitchenTicketSources.Table, 3), T(KitchenTicketStatuses.Pending, KitchenTicketSources.Counter, 12),
            T(KitchenTicketStatuses.Ready, KitchenTicketSources.Delivery, 25), T(KitchenTicketStatuses.Cancelled, KitchenTicketSources.Counter, 1)
        };

        // Open Pending tickets come oldest first, 12 minutes then 3. With the source filter only
        // the Table ticket remains.
        Assert.Equal([12, 3], KitchenBoard.ColumnTickets(tickets, KitchenTicketStatuses.Pending, KitchenBoard.AllSources)
            .Select(t => KitchenBoard.WaitingMinutes(t, t0, TimeSpan.Zero)));
        Assert.Single(KitchenBoard.ColumnTickets(tickets, KitchenTicketStatuses.Pending, KitchenTicketSources.Table));
        // Of the four tickets, the Cancelled one is left out of the counts: 3 in total, and 1 for
        // Counter, although two Counter tickets exist.
        Assert.Equal(3, KitchenBoard.CountBySource(tickets)[KitchenBoard.AllSources]);
        Assert.Equal(1, KitchenBoard.CountBySource(tickets)[KitchenTicketSources.Counter]);
        // The thresholds fall at 10 and 20 minutes: 9 is Ok, 10 is Warn, 20 is Late.
        Assert.Equal((KitchenElapsedLevel.Ok, KitchenElapsedLevel.Warn, KitchenElapsedLevel.Late),
            (KitchenBoard.ElapsedLevel(9), KitchenBoard.ElapsedLevel(10), KitchenBoard.ElapsedLevel(20)));
        // A -10 minute offset puts the 3-minute-old ticket at -7 minutes, which comes out as 0.
        Assert.Equal(0, KitchenBoard.WaitingMinutes(tickets[0], t0, TimeSpan.FromMinutes(-10)));
    }

    [Fact]
    public async Task The_recipe_list_is_served_stale_from_the_local_cache_when_the_server_is_unreachable()
    {
        var cake = Product("Bolo de pote", 15m);
        await _db.Scoped<IProductCacheRepository>().UpsertProductsAsync([cake.Local]);
        var recipes = _db.Get<IRecipeBookService>();

        // No recipes route is scripted yet, so the refresh returns null, and the list is built
        // from the cached product and flagged as from cache.
        Assert.Null(await recipes.RefreshRecipesAsync(StoreId));
        var stale = await recipes.GetCachedRecipesAsync(StoreId);

        Assert.True(stale.IsFromCache);
        Assert.Equal("Bolo de pote", stale.Recipes.Single().Name);

        // Once the route answers, a refresh stores fresh data and IsFromCache turns false.
        Backend.On(HttpMethod.Get, $"/{StoreId}/products/recipes", HttpStatusCode.OK,
            new[] { new RecipeSummaryDto { Id = cake.Detail.Id, Name = "Bolo de pote" } });
        await recipes.RefreshRecipesAsync(StoreId);
        Assert.False((await recipes.GetCachedRecipesAsync(StoreId)).IsFromCache);
    }

    /// <summary>
    /// Returns a product DTO and a matching cache row, with ids as strings and the DTO serialized
    /// into ProductDataJson, so cache-backed code can rebuild the full detail.
    /// </summary>
    private static (ProductDetailDto Detail, LocalProduct Local) Product(string name, decimal price)
    {
        var detail = new ProductDetailDto
        {
            Id = Guid.NewGuid(), Name = name, Price = price, StoreId = StoreId, Sku = name.ToUpperInvariant(),
            ProductType = "Finished", IsActive = true
        };
        return (detail, new LocalProduct
        {
            ProductId = detail.Id.ToString(), Name = name, Sku = detail.Sku, BasePrice = price, Currency = "BRL",
            ProductType = "Finished", IsActive = true, StoreId = StoreId.ToString(), UpdatedAt = DateTime.UtcNow,
            ProductDataJson = JsonSerializer.Serialize(detail)
        });
    }
}
