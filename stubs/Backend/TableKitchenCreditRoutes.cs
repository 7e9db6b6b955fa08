using System.Globalization;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Exchanges;
using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using static Brilalin.LordaZo.Core.Models.Kitchen.KitchenTicketStatuses;

namespace Backend;

public static class TableKitchenCreditRoutes
{
    public sealed record AckRequest(Guid TerminalId);
    public sealed record BillRequest(Guid SaleOrderId, List<Guid>? OrderIds);
    public sealed record CancelTabRequest(string? Reason, string? LeaderPin);
    public sealed record StatusRequest(string? ExpectedStatus, string? Status);
    public sealed record HoldRequest(Guid OrderId, decimal Amount, Guid? PosTerminalId);

    public static void MapTables(this WebApplication app)
    {
        var tabs = app.MapGroup("/{storeId:guid}/table-tabs");
        tabs.MapGet("/open", (State s) =>
        {
            s.AssignTabs();
            return s.Tabs.Values.Where(t => t.Status == "Open").OrderBy(t => t.TableNumber);
        });

        // Only the terminal the order was sent to claims it.
        tabs.MapPost("/orders/{orderId:guid}/acknowledge", (Guid orderId, AckRequest req, State s) =>
        {
            if (s.Tabs.Values.SelectMany(t => t.Orders).FirstOrDefault(o => o.OrderId == orderId) is not { } order) return Http.Problem(404, "Pedido da mesa não encontrado.");
            if (order.PosTerminalId != req.TerminalId) return Http.Problem(409, "Este pedido foi enviado para outro terminal.");
            if (!order.IsSent) return Http.Problem(409, "Este pedido já foi cobrado ou cancelado.");
            order.AcknowledgedAt ??= DateTime.UtcNow;
            return Results.Ok(order);
        });

        tabs.MapPost("/{tabId:guid}/bill", (Guid tabId, BillRequest req, State s) =>
        {
            if (req.SaleOrderId == Guid.Empty || req.OrderIds is not { Count: > 0 }) return Http.Problem(400, "Informe a venda e os pedidos cobrados.");
            var (result, error) = s.Bill(tabId, req.SaleOrderId, req.OrderIds);
            return Http.Result(error, result!);
        });

        // Below leader, cancelling needs the store's leader PIN.
        tabs.MapPost("/{tabId:guid}/cancel", (Guid tabId, CancelTabRequest req, State s, HttpContext ctx) =>
        {
            if (!s.Tabs.TryGetValue(tabId, out var tab)) return Http.Problem(404, "Mesa não encontrada.");
            if (tab.Status != "Open") return Http.Problem(409, "Esta conta não está mais aberta.");
            if ((req.Reason?.Trim().Length ?? 0) < 3) return Http.Problem(400, "Informe o motivo do cancelamento.");
            var leader = ctx.CurrentUser().IsLeader;
            if (!leader && string.IsNullOrEmpty(req.LeaderPin)) return Http.Problem(403, "Cancelar a conta exige o PIN do líder da loja.");
            if (!leader && req.LeaderPin != s.Store.LeaderPin) return Http.Problem(403, "O PIN do líder não confere.");
            tab.Status = "Cancelled";
            foreach (var order in tab.Orders.Where(o => o.IsSent))
            {
                order.Status = TableOrderDto.StatusCancelled;
                s.FollowTicket(order.OrderId, Cancelled);
            }
            State.RefreshTab(tab);
            return Results.Ok(tab);
        });
    }

    public static void MapKitchen(this WebApplication app)
    {
        var kitchen = app.MapGroup("/{storeId:guid}/kitchen");
        kitchen.MapGet("/board", (State s) => new KitchenBoardDto
        {
            ServerTime = DateTime.UtcNow,
            Tickets = [.. s.Tickets.Values.Where(t => !s.Dismissed.Contains(t.TicketId) && (t.Status != Delivered || t.DeliveredAt > DateTime.UtcNow.AddHours(-12))).OrderBy(t => t.ReceivedAt)]
        });

        // The change is refused when the ticket is no longer in the status the screen saw.
        kitchen.MapPost("/tickets/{ticketId:guid}/status", (Guid ticketId, StatusRequest req, State s) =>
        {
            if (!s.Tickets.TryGetValue(ticketId, out var t) || s.Dismissed.Contains(ticketId)) return Http.Problem(404, "Pedido não encontrado na cozinha.");
            if (req.Status is not (Pending or Preparing or Ready or Delivered)) return Http.Problem(400, "Etapa desconhecida.");
            if (t.Status != req.ExpectedStatus) return Http.Problem(409, $"O pedido {t.Number} já mudou de etapa (agora: {Label(t.Status)}). O quadro foi atualizado.");
            if (t.Status == Cancelled) return Http.Problem(409, "Pedido cancelado não muda de etapa.");
            State.SetTicketStatus(t, req.Status);
            return Results.Ok(t);
        });

        kitchen.MapPost("/tickets/{ticketId:guid}/dismiss", (Guid ticketId, State s) =>
        {
            if (!s.Tickets.TryGetValue(ticketId, out var t)) return Http.Problem(404, "Pedido não encontrado na cozinha.");
            if (t.Status is not (Cancelled or Delivered)) return Http.Problem(409, "Só sai do quadro o pedido cancelado ou entregue.");
            s.Dismissed.Add(ticketId);
            return Results.Ok(t);
        });

        // Keyed by the sale id, so a resent ticket is the same one; a sale already cancelled arrives cancelled.
        kitchen.MapPost("/counter-tickets", (CounterKitchenTicketRequest req, State s) =>
        {
            if (req.OrderId == Guid.Empty || req.Items.Count == 0) return Http.Problem(400, "Pedido sem itens para a cozinha.");
            var ticket = s.AddTicket(KitchenTicketSources.Counter, req.OrderId, string.IsNullOrWhiteSpace(req.Number) ? State.ShortId(req.OrderId) : req.Number, "Balcão",
                req.Items.All(i => i.Takeaway) ? KitchenTicketServiceModes.Takeaway : KitchenTicketServiceModes.DineIn, null, null,
                req.OccurredAt == default ? DateTime.UtcNow : req.OccurredAt.ToUniversalTime(),
                req.Items.Select(i => new KitchenTicketItemDto { Name = i.Name, Quantity = i.Quantity, Note = i.Note, Details = i.Details, Takeaway = i.Takeaway }));
            if (s.Sales.GetValueOrDefault(req.OrderId) is { Cancelled: true }) s.FollowTicket(req.OrderId, Cancelled);
            return Results.Ok(ticket);
        });
    }

    public static void MapStoreCredits(this WebApplication app)
    {
        var credits = app.MapGroup("/{storeId:guid}/store-credits");
        credits.MapGet("/{code}", (string code, State s) => Find(s, code, out var credit) ?? Results.Ok(Lookup(s, credit!)));

        // A hold reserves part of the available balance for one sale until it is released or used by the synced sale.
        credits.MapPost("/{code}/holds", (string code, HoldRequest req, State s) =>
        {
            if (Find(s, code, out var credit) is { } problem) return problem;
            var available = Lookup(s, credit!).Available;
            if (req.OrderId == Guid.Empty) return Http.Problem(400, "Informe a venda da reserva.");
            if (StoreCreditRules.ValidateAmount(req.Amount, available, req.Amount) is { } invalid) return Http.Problem(available < req.Amount ? 409 : 400, invalid);
            var hold = new Hold(Guid.NewGuid(), credit!.Code, req.OrderId, req.Amount);
            s.Holds[hold.Id] = hold;
            return Results.Ok(new StoreCreditHoldDto { HoldId = hold.Id, Code = credit.Code, Amount = req.Amount, AvailableAfter = available - req.Amount, CreditExpiresAt = credit.ExpiresAt });
        });

        credits.MapDelete("/holds/{holdId:guid}", (Guid holdId, State s) =>
        {
            if (!s.Holds.TryGetValue(holdId, out var hold)) return Http.Problem(404, "Reserva não encontrada.");
            if (hold.Status is not ("Active" or "Released")) return Http.Problem(409, "Esta reserva já foi usada numa venda.");
            hold.Status = "Released";
            return Results.Ok(new { holdId, hold.Status });
        });

        credits.MapGet("/orders/{orderId:guid}/returned-amount", (Guid orderId, State s) =>
            new { orderId, returnedAmount = s.Credits.Values.Where(c => c.SourceOrderId == orderId).Sum(c => c.Issued) });
    }

    static string Label(string status) => status switch
    {
        Pending => "novo", Preparing => "em preparo", Ready => "pronto", Delivered => "entregue", _ => "cancelado"
    };

    static IResult? Find(State s, string code, out Credit? credit)
    {
        credit = null;
        if (StoreCreditRules.NormalizeCode(code) is not { } normalized) return Http.Problem(400, StoreCreditRules.InvalidCodeMessage);
        if (!s.Credits.TryGetValue(normalized, out credit)) return Http.Problem(404, "Vale-troca não encontrado.");
        return credit.ExpiresAt < DateTime.UtcNow
            ? Http.Problem(409, $"Este vale-troca venceu em {credit.ExpiresAt.Value.AddHours(-3).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}.")
            : null;
    }

    static StoreCreditLookupDto Lookup(State s, Credit c) => new()
    {
        Code = c.Code, Balance = c.Balance, ExpiresAt = c.ExpiresAt,
        Available = Math.Max(0m, c.Balance - s.Holds.Values.Where(h => h.Code == c.Code && h.Status == "Active").Sum(h => h.Amount))
    };
}
