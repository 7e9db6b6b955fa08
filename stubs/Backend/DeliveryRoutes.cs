using System.Text.Json;
using Brilalin.LordaZo.Core.Delivery;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services;
using static Brilalin.LordaZo.Core.Models.Delivery.DeliveryOrderStatuses;

namespace Backend;

public static class DeliveryRoutes
{
    public sealed record StepRequest(string? Step);
    public sealed record ReasonRequest(string? Reason);
    public sealed record AcceptRequest(string? DeviceId);
    public sealed record AckRequest(Guid TerminalId);
    public sealed record SoldOutRequest(bool SoldOut, string? Duration);

    static readonly string[] Flow = [Accepted, Ready, Dispatched, Concluded];

    public static void MapDelivery(this WebApplication app)
    {
        var g = app.MapGroup("/{storeId:guid}/delivery");
        g.MapPost("/session/open", OpenSession);
        g.MapPost("/session/close", (State s) =>
        {
            if (s.Session is not { IsOpen: true } session) return Http.Problem(409, "O delivery já está fechado.");
            (session.IsOpen, session.IsAcceptingOrders, session.ClosedAt) = (false, false, DateTime.UtcNow);
            return Results.Ok(Session(s));
        });
        g.MapPost("/queue/poll", (State s) =>
        {
            var open = s.Session is { IsOpen: true };
            if (open) s.Session!.LastHeartbeatAt = s.Session.LastTerminalHeartbeatAt = DateTime.UtcNow;
            return new DeliveryQueueDto
            {
                Session = open ? Session(s) : null, CompletedTodayCount = Today(s).Count(o => o.Status == Concluded), Orders = Board(s),
                Channels = [new ChannelStatusDto { Channel = DeliveryOrderChannels.OwnMenu, Status = open ? "Open" : "Closed", IsLive = open }]
            };
        });

        g.MapPost("/orders/{id:guid}/accept", (Guid id, AcceptRequest req, State s, HttpContext ctx) => Change(s, id, o =>
        {
            if (o.Status != Received) return $"Este pedido já está {DeliveryOrderStatusLabels.For(o.Status).ToLowerInvariant()}.";
            if (s.Session is not { IsOpen: true }) return "Abra o delivery antes de aceitar pedidos.";
            (o.Status, o.AcceptedAt, o.AcceptedByUserId, o.AcceptedVia) = (Accepted, DateTime.UtcNow, ctx.CurrentUser().Id, req.DeviceId ?? "Desktop");
            s.AddTicket(KitchenTicketSources.Delivery, o.DeliveryOrderId, o.DisplayId, DeliverySaleIntake.BuildOriginLabel(o.OrderType, o.Channel, o.DisplayId),
                o.OrderType == "Delivery" ? KitchenTicketServiceModes.Delivery : KitchenTicketServiceModes.Takeaway, o.CustomerName, o.Notes, DateTime.UtcNow,
                o.Items.Select(i => new KitchenTicketItemDto { Name = i.ProductName, Quantity = i.Quantity, Note = i.Observations, Details = State.Lines(i.SelectionSummary), Takeaway = true }));
            CreateSale(s, o);
            return null;
        }));

        g.MapPost("/orders/{id:guid}/advance", (Guid id, StepRequest req, State s) => Change(s, id, o =>
        {
            var (from, to) = (Array.IndexOf(Flow, o.Status), Array.IndexOf(Flow, req.Step));
            if (from < 0 || to <= from)
                return $"O pedido está {DeliveryOrderStatusLabels.For(o.Status).ToLowerInvariant()} e não vai para {DeliveryOrderStatusLabels.For(req.Step).ToLowerInvariant()}.";
            o.Status = Flow[to];
            if (o.Status == Concluded) o.ResolvedAt = DateTime.UtcNow;
            s.FollowTicket(o.DeliveryOrderId, o.Status == Ready ? KitchenTicketStatuses.Ready : KitchenTicketStatuses.Delivered);
            return null;
        }));

        g.MapPost("/orders/{id:guid}/cancel", (Guid id, ReasonRequest req, State s) => Change(s, id, o =>
        {
            if (!DeliveryBoard.CanCancel(o.Status)) return $"Pedido {DeliveryOrderStatusLabels.For(o.Status).ToLowerInvariant()} não pode ser cancelado.";
            if (Reason(req.Reason) is { } bad) return bad;
            (o.Status, o.CancellationReason, o.ResolvedAt) = (Cancelled, req.Reason!.Trim(), DateTime.UtcNow);
            if (s.Sales.GetValueOrDefault(o.OrderId ?? Guid.Empty) is { } sale) s.CancelSale(sale, o.CancellationReason, DateTime.UtcNow);
            s.FollowTicket(o.DeliveryOrderId, KitchenTicketStatuses.Cancelled);
            return null;
        }));

        g.MapPost("/orders/{id:guid}/reject", (Guid id, ReasonRequest req, State s) => Change(s, id, o =>
        {
            if (!DeliveryBoard.CanReject(o.Status)) return "Só pedido novo pode ser recusado; depois de aceito, cancele.";
            if (Reason(req.Reason) is { } bad) return bad;
            (o.Status, o.RejectionReason, o.ResolvedAt) = (Rejected, req.Reason!.Trim(), DateTime.UtcNow);
            return null;
        }));

        g.MapPost("/orders/{id:guid}/retry-sale", (Guid id, State s) => Change(s, id, o =>
            Array.IndexOf(Flow, o.Status) < 0 ? "Só pedido aceito gera venda."
            : o.OrderId is not null ? "Este pedido já tem venda."
            : CreateSale(s, o) ? null : "Não há caixa aberto no delivery para registrar a venda."));

        // The terminal that prints the sale confirms it by the sale id; another terminal is refused.
        g.MapPost("/orders/{id:guid}/terminal-ack", (Guid id, AckRequest req, State s) =>
        {
            var entry = s.Feed.GetValueOrDefault(id) ?? s.Feed.Values.FirstOrDefault(f => f.DeliveryOrderId == id);
            if (entry is null) return Http.Problem(404, "Pedido não encontrado no feed do terminal.");
            if (entry.AckedBy is { } other && other != req.TerminalId) return Http.Problem(409, "Outro terminal já confirmou este pedido.");
            entry.AckedBy = req.TerminalId;
            return Results.Ok(new { orderId = entry.SaleId, entry.DeliveryOrderId, req.TerminalId, acknowledgedAt = DateTime.UtcNow });
        });

        g.MapGet("/orders/completed-today", (State s) =>
        {
            var today = Today(s);
            var done = today.Where(o => o.Status == Concluded).ToList();
            return new CompletedTodayDto
            {
                Count = done.Count, ItemsTotal = done.Sum(o => o.ItemsTotal), DeliveryFeeTotal = done.Sum(o => o.DeliveryFee), GrandTotal = done.Sum(o => o.GrandTotal),
                MissingSaleCount = done.Count(o => o.OrderId is null), CancelledCount = today.Count(o => o.Status is Cancelled or Rejected), Orders = today
            };
        });

        g.MapGet("/terminal-feed", (Guid terminalId, State s) => new TerminalFeedDto
        {
            Orders = [.. s.Feed.Values.Where(f => f.TerminalId == terminalId && f.AckedBy is null).Select(f => Entry(s, f))], Queue = Board(s)
        });

        app.MapGet("/{storeId:guid}/addons/menu-availability", (State s) => s.AddonPauses.Select(a => new MenuAddonAvailabilityDto
        {
            AddonId = a.Key, Name = s.Products.Values.SelectMany(p => p.ProductAddons).First(x => x.AddonProductId == a.Key).AddonProductName,
            SoldOutUntil = MenuPause.IsPaused(a.Value, DateTime.UtcNow) ? a.Value : null, IsSoldOut = MenuPause.IsPaused(a.Value, DateTime.UtcNow),
            IsIndefinite = MenuPause.IsIndefinite(a.Value), ProductCount = s.Products.Values.Count(p => p.ProductAddons.Any(x => x.AddonProductId == a.Key))
        }).OrderBy(a => a.Name));

        app.MapPut("/{storeId:guid}/addons/{id:guid}/sold-out", (Guid id, SoldOutRequest req, State s) =>
        {
            if (!s.AddonPauses.ContainsKey(id)) return Http.Problem(404, "Adicional não encontrado.");
            return Results.Ok(Pause(s.AddonPauses[id] = Until(req)));
        });

        // A paused product goes out in the next /sync/updates with its SoldOutUntil.
        app.MapPut("/{storeId:guid}/products/{id:guid}/menu/sold-out", (Guid id, SoldOutRequest req, State s) =>
        {
            if (!s.Products.TryGetValue(id, out var p)) return Http.Problem(404, "Produto não encontrado.");
            (p.SoldOutUntil, p.UpdatedAt) = (Until(req), DateTime.UtcNow);
            return Results.Ok(Pause(p.SoldOutUntil));
        });
    }

    static IResult OpenSession(OpenDeliverySessionRequest req, State s, HttpContext ctx)
    {
        if (s.Registers.GetValueOrDefault(req.CashRegisterId) is not { IsOpen: true } reg) return Http.Problem(409, "Abra o caixa antes de abrir o delivery.");
        if (s.Session is not { IsOpen: true })
            s.Session = new DeliverySessionDto
            {
                DeliverySessionId = Guid.NewGuid(), StoreId = s.Store.StoreId, OpenedByUserId = ctx.CurrentUser().Id, OpenedAt = DateTime.UtcNow,
                IsOpen = true, IsAcceptingOrders = true, PublicMenuSlug = "loja-modelo"
            };
        (s.Session.CashRegisterId, s.Session.TerminalId, s.Session.DefaultDeliveryFee) = (reg.Id, reg.TerminalId, req.DefaultDeliveryFee);
        return Results.Ok(Session(s));
    }

    static DateTime? Until(SoldOutRequest req) =>
        MenuPause.ExpectedUntil(req.SoldOut, Enum.TryParse<MenuPauseDuration>(req.Duration, true, out var d) ? d : MenuPauseDuration.Today, DateTime.UtcNow);

    static MenuPauseResultDto Pause(DateTime? until) => new() { IsSoldOut = until is not null, SoldOutUntil = until, IsIndefinite = MenuPause.IsIndefinite(until) };

    static string? Reason(string? reason) =>
        reason?.Trim().Length is >= DeliveryBoard.ResolutionReasonMinLength and <= DeliveryBoard.ResolutionReasonMaxLength ? null
            : $"Informe o motivo ({DeliveryBoard.ResolutionReasonMinLength} a {DeliveryBoard.ResolutionReasonMaxLength} caracteres).";

    static IResult Change(State s, Guid id, Func<DeliveryOrderDto, string?> change) =>
        !s.Deliveries.TryGetValue(id, out var order) ? Http.Problem(404, "Pedido de delivery não encontrado.") : Http.Result(change(order), order);

    static DeliverySessionDto Session(State s)
    {
        s.Session!.PendingOrderCount = s.Deliveries.Values.Count(o => o.Status == Received);
        return s.Session;
    }

    static List<DeliveryOrderDto> Board(State s) => [.. s.Deliveries.Values.Where(o => DeliveryBoard.ColumnFor(o.Status) is not null).OrderBy(o => o.CreatedAt)];

    static List<DeliveryOrderDto> Today(State s) =>
        [.. s.Deliveries.Values.Where(o => o.ResolvedAt >= DateTime.UtcNow.AddHours(-3).Date.AddHours(3)).OrderBy(o => o.ResolvedAt)];

    static string MethodOf(DeliveryOrderPaymentDto p) => p.IsPrepaid ? "Online" : p.Method.ToUpperInvariant() switch
    {
        "CASH" => "Cash", "CREDIT_CARD" => "CreditCard", "DEBIT_CARD" => "DebitCard", "PIX" => "Pix",
        "MEAL_VOUCHER" => "VoucherMeal", "FOOD_VOUCHER" => "VoucherFood", _ => "Other"
    };

    /// <summary>The sale of an accepted order goes to the delivery session's register, for its terminal to print.</summary>
    static bool CreateSale(State s, DeliveryOrderDto o)
    {
        if (s.Session is not { IsOpen: true } session || s.Registers.GetValueOrDefault(session.CashRegisterId) is not { IsOpen: true } reg) return false;
        // The menu selection and the sale item share their JSON names (product, variation, add-ons).
        var items = o.Items.Select(i => JsonSerializer.Deserialize<OrderItemData>(i.SelectionJson, State.Json)!).ToList();
        var payments = o.Payments.Select(p => new PaymentData
        {
            Method = MethodOf(p), Amount = p.Amount,
            PaymentMethodId = s.PaymentMethods.FirstOrDefault(m => ((PaymentMethodType)m.Type).ToString() == MethodOf(p))?.PaymentMethodId ?? Guid.Empty
        }).ToList();
        var sale = s.RecordSale(Guid.NewGuid(), reg.Id, session.TerminalId, o.AcceptedByUserId ?? reg.OwnerId, DateTime.UtcNow, items, payments, o.DeliveryFee, false);
        o.OrderId = sale.Id;
        s.Feed[sale.Id] = new FeedEntry(o.DeliveryOrderId, sale.Id, session.TerminalId);
        return true;
    }

    /// <summary>The order as the terminal feed sends it, with the sale recorded for it.</summary>
    static TerminalFeedEntryDto Entry(State s, FeedEntry f)
    {
        var o = s.Deliveries[f.DeliveryOrderId];
        var sale = s.Sales[f.SaleId];
        var entry = JsonSerializer.Deserialize<TerminalFeedEntryDto>(JsonSerializer.Serialize(o, State.Json), State.Json)!;
        entry.IsLive = o.Status is not (Cancelled or Rejected);
        entry.ItemNotes = o.Items.Where(i => !string.IsNullOrWhiteSpace(i.Observations)).Select(i => $"{i.ProductName}: {i.Observations}").ToList() is { Count: > 0 } n ? n : null;
        entry.Order = new OrderResultDto
        {
            OrderId = sale.Id, OrderNumber = sale.Number.ToString("D4"), FinalAmount = o.GrandTotal, DeliveryFee = o.DeliveryFee, CourierPayout = o.CourierPayout,
            DeliveryOrderId = o.DeliveryOrderId, OrderDate = sale.CreatedAt,
            OrderItems = [.. sale.Items.Select(i => new OrderResultItemDto
            {
                ProductSnapshot = new() { Name = i.ProductName, BaseVariationLabel = i.Variation is null ? s.Products.GetValueOrDefault(i.ProductId)?.BaseVariationName : null },
                Quantity = i.Quantity, Subtotal = State.LineTotal(i), VariationSnapshot = i.Variation is { } v ? new() { VariationValue = v.VariationValue } : null,
                AddonSnapshots = i.Addons?.Select(a => new OrderAddonSnapshotDto { Name = a.Name, Quantity = a.Quantity }).ToList()
            })]
        };
        return entry;
    }
}
