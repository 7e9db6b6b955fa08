using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.PosTerminal;

namespace Backend;

public static class RegisterRoutes
{
    static IResult NoRegister => Http.Problem(404, "Caixa não encontrado no servidor.", "CashRegister.CashRegisterNotFound");

    public static void MapRegisters(this WebApplication app)
    {
        var terminals = app.MapGroup("/{storeId:guid}/pos-terminals");
        terminals.MapGet("", (bool? activeOnly, bool? isActive, State s) =>
            s.Terminals.Values.Where(t => (activeOnly ?? isActive) is not { } active || (t.DeactivatedAt is null) == active).OrderBy(t => t.Name).Select(t => Terminal(s, t)));
        terminals.MapPost("", CreateTerminal);
        terminals.MapPost("/claim", (ClaimPosTerminalRequest req, State s) =>
            s.Terminals.Values.FirstOrDefault(t => t.DeactivatedAt is null && t.MachineIdentifier == req.MachineIdentifier) is { } t
                ? Results.Ok(Terminal(s, t)) : Http.Problem(404, "Nenhum terminal desta máquina na loja."));
        terminals.MapGet("/{terminalId:guid}/validate", (Guid terminalId, State s) =>
            s.Terminals.TryGetValue(terminalId, out var t)
                ? Results.Ok(new PosTerminalValidationResponse(true, t.DeactivatedAt is null, t.Id, t.Name, t.MachineIdentifier))
                : Http.Problem(404, "Terminal não encontrado."));

        var registers = app.MapGroup("/{storeId:guid}/cash-registers");
        registers.MapPost("/open", Open);
        registers.MapGet("/open", (State s) => s.Registers.Values.Where(r => r.IsOpen).OrderBy(r => r.OpenedAt).Select(r =>
            new OpenCashRegisterSummaryResponse(r.Id, s.Store.StoreId, r.TerminalId ?? Guid.Empty, s.Terminals.GetValueOrDefault(r.TerminalId ?? Guid.Empty)?.Name ?? "",
                r.OwnerId, s.Users.GetValueOrDefault(r.OwnerId)?.Name ?? "", r.OpenedAt, r.Initial, "BRL")));
        registers.MapPost("/{id:guid}/attach", Attach);
        registers.MapPost("/{id:guid}/detach", (Guid id, DetachTerminalRequest req, State s) =>
            !s.Registers.TryGetValue(id, out var r) ? NoRegister
            : r.TerminalId == req.PosTerminalId ? Http.Problem(409, "O terminal que abriu o caixa não se desvincula: feche o caixa.")
            : Results.Ok(new { cashRegisterId = id, req.PosTerminalId, detached = r.Attached.Remove(req.PosTerminalId), detachedAt = DateTime.UtcNow }));
        registers.MapPost("/{id:guid}/close", Close);
        registers.MapGet("/{id:guid}/report", (Guid id, State s) =>
            s.Registers.TryGetValue(id, out var r) ? Results.Ok(r.Report ?? s.Totals(r, null, null)) : NoRegister);
        registers.MapGet("/{id:guid}/state", (Guid id, State s) => s.Registers.TryGetValue(id, out var r)
            ? Results.Ok(new CashRegisterSyncStateResponse(r.Id, r.IsOpen ? "Open" : "Closed", r.ClosedAt, r.ClosedByAuthority, r.ActiveTerminals))
            : NoRegister);

        app.MapGet("/{storeId:guid}/orders/cash-register/{id:guid}", (Guid id, State s) => !s.Registers.ContainsKey(id) ? NoRegister
            : Results.Ok(s.Sales.Values.Where(x => x.RegisterId == id).OrderBy(x => x.CreatedAt).Select(x => new
            {
                OrderId = x.Id, OrderNumber = x.Number.ToString("D4"), Status = x.Cancelled ? "Cancelled" : "Completed", x.CreatedAt, x.CancelledAt,
                CancellationReason = x.CancelReason, x.Total
            })));
    }

    static PosTerminalResponse Terminal(State s, Terminal t) =>
        new(t.Id, s.Store.StoreId, t.Name, t.MachineIdentifier, t.DeactivatedAt is null ? "Active" : "Inactive", t.CreatedAt, t.DeactivatedAt, t.PrinterConfig);

    static IResult CreateTerminal(CreatePosTerminalRequest req, State s)
    {
        if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.MachineIdentifier))
            return Http.Problem(400, "Informe o nome do terminal e o identificador da máquina.");
        if (s.Terminals.Values.Any(t => t.DeactivatedAt is null && t.MachineIdentifier == req.MachineIdentifier))
            return Http.Problem(409, "Esta máquina já tem um terminal ativo nesta loja.");
        var terminal = new Terminal { Id = Guid.NewGuid(), Name = req.Name.Trim(), MachineIdentifier = req.MachineIdentifier, CreatedAt = DateTime.UtcNow };
        s.Terminals[terminal.Id] = terminal;
        return Results.Ok(Terminal(s, terminal));
    }

    static IResult Open(OpenCashRegisterRequest req, State s, HttpContext ctx)
    {
        if (req.InitialCashAmount < 0) return Http.Problem(400, "O fundo de caixa não pode ser negativo.");
        if (s.Terminals.GetValueOrDefault(req.PosTerminalId) is not { DeactivatedAt: null } t) return Http.Problem(404, "Terminal não encontrado.");
        if (s.OpenRegisterOf(t.Id) is not null) return Http.Problem(409, "Este terminal já está em um caixa aberto.");
        var r = new Register { Id = Guid.CreateVersion7(), TerminalId = t.Id, OwnerId = ctx.CurrentUser().Id, OpenedAt = DateTime.UtcNow, Initial = req.InitialCashAmount };
        s.Registers[r.Id] = r;
        s.AssignTabs();
        return Results.Ok(new CashRegisterResponse(r.Id, s.Store.StoreId, t.Id, r.OwnerId, "Open", r.OpenedAt, null, r.Initial, "BRL"));
    }

    static IResult Attach(Guid id, AttachTerminalRequest req, State s, HttpContext ctx)
    {
        if (!s.Registers.TryGetValue(id, out var r)) return NoRegister;
        if (!r.IsOpen) return Http.Problem(409, "Este caixa já foi fechado.", "CashRegister.CashRegisterAlreadyClosed");
        if (!s.Terminals.TryGetValue(req.PosTerminalId, out var t)) return Http.Problem(404, "Terminal não encontrado.");
        if (s.OpenRegisterOf(t.Id) is { } other && other != r) return Http.Problem(409, "Este terminal já está em outro caixa aberto.");
        if (r.TerminalId != t.Id) r.Attached.TryAdd(t.Id, DateTime.UtcNow);
        s.AssignTabs();
        var user = ctx.CurrentUser();
        return Results.Ok(new AttachedTerminalResponse(Guid.NewGuid(), r.Id, t.Id, t.Name, user.Id, user.Name, r.Attached.GetValueOrDefault(t.Id, r.OpenedAt), null));
    }

    /// <summary>Only the user who opened the register closes it without the leader PIN; retrying with the same CloseId answers the same report.</summary>
    static IResult Close(Guid id, CloseCashRegisterRequest req, State s, HttpContext ctx)
    {
        var user = ctx.CurrentUser();
        if (!s.Registers.TryGetValue(id, out var r)) return NoRegister;
        if (!r.IsOpen)
            return req.CloseId is { } again && again == r.CloseId ? Results.Ok(r.Report) : Http.Problem(409, "Este caixa já foi fechado.", "CashRegister.CashRegisterAlreadyClosed");
        var withPin = user.Id != r.OwnerId || !string.IsNullOrEmpty(req.LeaderPin);
        if (user.Id != r.OwnerId && string.IsNullOrEmpty(req.LeaderPin))
            return Http.Problem(403, "Só quem abriu o caixa fecha sem PIN.", "CashRegister.OnlyOwnerCanClose");
        if (withPin && req.LeaderPin != s.Store.LeaderPin) return Http.Problem(403, "O PIN do líder não confere.", "CashRegister.InvalidLeaderPin");
        if (req.ClosingFloat < 0) return Http.Problem(400, "O fundo de caixa não pode ser negativo.");
        if (s.Tabs.Values.Any(t => t.Status == "Open" && t.CashRegisterId == r.Id && t.Orders.Any(o => o.IsSent)))
            return Http.Problem(409, "Há mesa com conta aberta neste caixa.", "CashRegister.HasOpenTableTabs");
        var counted = (req.PaymentCounts ?? []).GroupBy(c => c.PaymentMethod, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.ActualAmount), StringComparer.OrdinalIgnoreCase);
        s.Close(r, user.Id, withPin ? "Leader" : "Owner", req.CloseId, counted, req.ClosingFloat, DateTime.UtcNow);
        return Results.Ok(r.Report);
    }
}
