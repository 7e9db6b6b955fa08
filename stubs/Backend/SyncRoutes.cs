using System.Globalization;
using System.Text.Json;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Backend;

public static class SyncRoutes
{
    public static void MapSync(this WebApplication app)
    {
        // Each event is taken once by id; a refused one comes back in FailedEvents with the reason.
        app.MapPost("/sync/events", (SyncEventsRequest req, State s) =>
        {
            var response = new SyncEventsResponse();
            foreach (var e in req.Events.Where(e => !string.IsNullOrWhiteSpace(e.EventId)))
            {
                string? error;
                try { error = s.EventIds.Contains(e.EventId) ? null : Apply(s, e); }
                catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or ArgumentException)
                {
                    error = $"Evento {e.EventType} ilegível: {ex.Message}";
                }
                if (error is not null)
                {
                    response.FailedEvents.Add(new FailedSyncEventDto { EventId = e.EventId, ErrorMessage = error });
                    continue;
                }
                s.EventIds.Add(e.EventId);
                response.SuccessfulEventIds.Add(e.EventId);
            }
            return response;
        });

        app.MapGet("/sync/updates", (string? since, Guid storeId, Guid? activeCashRegisterId, State s) =>
        {
            if (storeId != s.Store.StoreId) return Http.Problem(404, "Loja não encontrada.");
            var from = DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;
            return Results.Ok(new SyncUpdatesResponse
            {
                SyncTimestamp = DateTime.UtcNow,
                Products = [.. s.Products.Values.Where(p => p.UpdatedAt > from).Select(p => new ProductUpdateDto
                {
                    ProductId = p.Id, Name = p.Name, Sku = p.Sku, BasePrice = p.Price, Currency = p.Currency, CategoryId = p.Categories.FirstOrDefault()?.CategoryId,
                    ProductType = p.ProductType, IsActive = p.IsActive, UpdatedAt = p.UpdatedAt, FullProductData = JsonSerializer.Serialize(p)
                })],
                Categories = [.. s.Categories.Where(c => c.UpdatedAt > from)],
                Users = [.. s.Users.Values.Where(u => u.UpdatedAt > from).Select(u => new UserUpdateDto
                {
                    UserId = u.Id, Email = u.Email, FirstName = u.FirstName, LastName = u.LastName, Role = u.Roles.FirstOrDefault(), OfflineLoginEnabled = true,
                    UpdatedAt = u.UpdatedAt, OfflineCredential = new() { Hash = u.Phc, Version = u.CredentialVersion, UpdatedAt = u.UpdatedAt }
                })],
                Stores = s.Store.UpdatedAt > from ? [JsonSerializer.Deserialize<StoreUpdateDto>(JsonSerializer.Serialize<StoreUpdateDto>(s.Store))!] : [],
                PaymentMethods = [.. s.PaymentMethods.Where(m => m.UpdatedAt > from)],
                FiscalDocuments = [.. s.Fiscal.Where(f => f.UpdatedAt > from)],
                ActiveCashRegister = activeCashRegisterId is { } id && s.Registers.TryGetValue(id, out var r) ? s.Snapshot(r) : null
            });
        });
    }

    static T Read<T>(SyncEventDto e) => JsonSerializer.Deserialize<T>(e.Payload, State.Json) ?? throw new JsonException("payload vazio");

    static Guid? Id(string? text) => Guid.TryParse(text, out var id) ? id : null;

    /// <summary>Applies one event to the state; returns why it was refused, or null when taken.</summary>
    static string? Apply(State s, SyncEventDto e)
    {
        switch (e.EventType)
        {
            case "OrderCreated":
            {
                var p = Read<OrderCreatedEventPayload>(e);
                var id = Guid.Parse(e.AggregateId);
                if (s.Sales.ContainsKey(id)) return null;
                if (!s.Registers.TryGetValue(p.Order.CashRegisterId, out var reg)) return $"Caixa {p.Order.CashRegisterId} não encontrado.";
                var holds = p.Payments.Where(x => x.StoreCredit is not null).Select(x => s.Holds.GetValueOrDefault(x.StoreCredit!.HoldId)).ToList();
                if (holds.Any(h => h is not { Status: "Active" })) return "A reserva do vale-troca desta venda não está ativa.";
                s.RecordSale(id, reg.Id, p.Order.PosTerminalId, p.Order.CashierId, e.OccurredAt, p.Order.OrderItems, p.Payments, p.Order.DeliveryFee, p.Order.EmitFiscalDocument);
                foreach (var h in holds)
                {
                    h!.Status = "Used";
                    s.Credits[h.Code].Balance -= h.Amount;
                }
                if (p.Order.CustomerOrderId is { } co && s.Deliveries.TryGetValue(co, out var delivery)) delivery.OrderId ??= id;
                if (p.Order.TableTabId is { } tab) s.Bill(tab, id, p.Order.TableOrderIds ?? []);
                return null;
            }
            case "OrderCancelled":
            {
                var p = Read<OrderCancelledEventPayload>(e);
                if (!s.Sales.TryGetValue(Guid.Parse(p.OrderId), out var sale)) return $"Venda {p.OrderId} não encontrada.";
                if (s.Credits.Values.Any(c => c.SourceOrderId == sale.Id)) return StoreCreditRules.ReturnedSaleCancelMessage;
                s.CancelSale(sale, p.Reason, p.CancelledAt);
                return null;
            }
            case "CashRegisterOpened":
            {
                var p = Read<CashRegisterOpenedEventPayload>(e);
                if (s.Registers.TryAdd(Guid.Parse(p.CashRegisterId), new Register
                {
                    Id = Guid.Parse(p.CashRegisterId), TerminalId = Id(p.PosTerminalId), OwnerId = Guid.Parse(p.OwnerId), OpenedAt = p.OpenedAt, Initial = p.InitialCashAmount
                })) s.AssignTabs();
                return null;
            }
            case "CashRegisterClosed":
            {
                var p = Read<CashRegisterClosedEventPayload>(e);
                if (!s.Registers.TryGetValue(Guid.Parse(p.CashRegisterId), out var reg)) return $"Caixa {p.CashRegisterId} não encontrado.";
                if (!reg.IsOpen) return null;
                var closer = Id(p.ClosedByUserId) ?? Guid.Empty;
                var needsPin = closer != reg.OwnerId && s.Users.GetValueOrDefault(closer)?.IsLeader != true;
                if (needsPin && e.LeaderPin != s.Store.LeaderPin) return "PIN do líder inválido para fechar o caixa.";
                s.Close(reg, closer, needsPin ? "Leader" : "Offline", Id(p.CloseId), p.ActualAmounts, p.ClosingFloat, p.ClosedAt);
                return null;
            }
            case "CashMovementRecorded":
            {
                var p = Read<CashMovementRecordedEventPayload>(e);
                if (!s.Registers.TryGetValue(Guid.Parse(p.CashRegisterId), out var reg)) return $"Caixa {p.CashRegisterId} não encontrado.";
                if (p.AuthorizedByLeaderPin && e.LeaderPin != s.Store.LeaderPin) return "PIN do líder inválido.";
                var id = Guid.Parse(p.CashMovementId);
                if (reg.Movements.All(m => m.Id != id))
                    reg.Movements.Add(new CashMovementResponse
                    {
                        Id = id, CashRegisterId = reg.Id, PosTerminalId = Id(p.PosTerminalId), Type = p.Type, Reason = p.Reason, Amount = p.Amount, Note = p.Note,
                        AuthorizedByLeaderPin = p.AuthorizedByLeaderPin, OccurredAt = p.OccurredAt,
                        PerformedByName = s.Users.GetValueOrDefault(Id(p.PerformedByUserId) ?? Guid.Empty)?.Name
                    });
                return null;
            }
            case "TerminalAttached":
            {
                var p = Read<TerminalAttachedEventPayload>(e);
                if (s.Registers.GetValueOrDefault(Guid.Parse(p.CashRegisterId)) is { IsOpen: true } reg) reg.Attached.TryAdd(Guid.Parse(p.PosTerminalId), p.AttachedAt);
                return null;
            }
            case "TerminalDetached":
            {
                var p = Read<TerminalDetachedEventPayload>(e);
                s.Registers.GetValueOrDefault(Guid.Parse(p.CashRegisterId))?.Attached.Remove(Guid.Parse(p.PosTerminalId));
                return null;
            }
            default:
                return null;
        }
    }
}
