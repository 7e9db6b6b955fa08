/*
 * Tests the store-credit service against a fake backend: lookup, hold, paying a sale with the
 * hold, releasing it and reading the returned amount. A second test checks the error text and
 * offline flag for each kind of failed lookup. Routes are registered up front and the fake answers
 * each request by method and path, so the tests also prove which paths and bodies the service
 * sends.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Tests.Support;

namespace Brilalin.LordaZo.Tests;

public class StoreCreditTests
{
    [Fact]
    public async Task ACreditIsLookedUpHeldForTheSalePaidWithItAndReleased()
    {
        using var db = new TestDatabase();
        // Opens a register through the sale tests' helper so the session has a store and terminal
        // id.
        var session = SaleTests.OpenRegister(db);
        var store = session.StoreId!.Value;
        var orderId = Guid.NewGuid();
        var holdId = Guid.NewGuid();
        // The two DELETE answers on one route are given in order, so the first release gets OK and
        // the second gets Conflict.
        db.Backend.Handler
            .On(HttpMethod.Get, "/version", HttpStatusCode.OK, new { version = "1" })
            .On(HttpMethod.Get, $"/{store}/store-credits/ABCD2345", HttpStatusCode.OK, new { code = "ABCD2345", balance = 40m, available = 40m })
            .On(HttpMethod.Post, $"/{store}/store-credits/ABCD2345/holds", HttpStatusCode.OK,
                new { holdId, code = "ABCD2345", amount = 25m, availableAfter = 15m })
            .On(HttpMethod.Delete, $"/{store}/store-credits/holds/{holdId}", HttpStatusCode.OK, new { holdId, status = "Released" })
            .On(HttpMethod.Delete, $"/{store}/store-credits/holds/{holdId}", HttpStatusCode.Conflict, new { detail = "Esta reserva já foi usada numa venda." })
            .On(HttpMethod.Get, $"/{store}/store-credits/orders/{orderId}/returned-amount", HttpStatusCode.OK, new { orderId, returnedAmount = 12.5m });
        var credits = db.Get<IStoreCreditService>();

        Assert.True(await credits.IsServerReachableAsync());
        // The code is passed lower-case, padded and hyphenated, yet only the ABCD2345 route
        // answers, so the service must trim, upper-case and drop the hyphen first.
        var lookup = await credits.LookupAsync(store, " abcd-2345 ");
        var hold = await credits.HoldAsync(store, "abcd-2345", orderId, 25m, session.PosTerminalId);
        // The store-credit payment carries the hold id and normalized code from the hold answer
        // into the order.
        await db.Get<IOrderService>().CreateOrderWithIdAsync(orderId, SaleTests.Cart(),
        [
            new() { Method = "Vale-troca", Amount = 25m, StoreCredit = new() { HoldId = hold.Value!.HoldId, Code = hold.Value.Code } },
            new() { Method = "Dinheiro", Amount = 73.5m }
        ], false, 0m, null, null);

        Assert.True(lookup.Succeeded);
        Assert.Equal(40m, lookup.Value!.Available);
        Assert.Equal((holdId, 15m), (hold.Value.HoldId, hold.Value.AvailableAfter));
        // The hold request body must carry the order id, amount and terminal so the server can tie
        // the hold to this sale.
        var holdBody = JsonDocument.Parse(db.Backend.Handler.RequestsTo($"/{store}/store-credits/ABCD2345/holds")[0].Body).RootElement;
        Assert.Equal((orderId, 25m, session.PosTerminalId), (holdBody.GetProperty("orderId").GetGuid(), holdBody.GetProperty("amount").GetDecimal(), holdBody.GetProperty("posTerminalId").GetGuid()));
        // The OrderCreated event payload keeps the hold reference for the server to settle.
        var payload = JsonSerializer.Deserialize<OrderCreatedEventPayload>((await SaleTests.SingleEvent(db, "OrderCreated")).Payload)!;
        Assert.Equal((holdId, "ABCD2345"), (payload.Payments[0].StoreCredit!.HoldId, payload.Payments[0].StoreCredit!.Code));
        Assert.True(await credits.ReleaseHoldAsync(store, holdId));
        // The second release meets the Conflict answer and reports false.
        Assert.False(await credits.ReleaseHoldAsync(store, holdId));
        Assert.Equal(12.5m, await credits.GetReturnedAmountAsync(store, orderId));
    }

    [Theory]
    [InlineData("problem", "Vale-troca não encontrado.", false)]
    [InlineData("offline", StoreCreditRules.OfflineNotice, true)]
    [InlineData("empty", "Resposta vazia do servidor.", false)]
    public async Task AFailedLookup_SaysWhy(string answer, string error, bool offline)
    {
        using var db = new TestDatabase();
        var store = Guid.NewGuid();
        var path = $"/{store}/store-credits/ABCD2345";
        // The answer is chosen per test case; "empty" returns OK with a null body, which the fake
        // sends as empty content.
        db.Backend.Handler.On(HttpMethod.Get, path, _ => answer switch
        {
            "problem" => (HttpStatusCode.NotFound, new { title = "Not Found", detail = "Vale-troca não encontrado." }),
            "offline" => throw new HttpRequestException("sem rede"),
            _ => (HttpStatusCode.OK, null)
        });

        var result = await db.Get<IStoreCreditService>().LookupAsync(store, "ABCD2345");

        // In every case no value comes back; only a network failure sets IsOffline, and a problem
        // response's detail becomes the error.
        Assert.Equal((null, error, offline), (result.Value, result.Error, result.IsOffline));
    }
}
