using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Resultado de converter os pedidos de uma mesa em entradas do carrinho.
/// Pedidos cujo produto nao foi encontrado em <c>Missing</c>.
/// </summary>
public sealed class TableCartResult
{
    public List<CartItemDto> Items { get; } = new();
    public List<string> Missing { get; } = new();
    /// <summary>Ids dos pedidos que viraram itens do carrinho — serao confirmados apos a venda.</summary>
    public List<Guid> OrderIds { get; } = new();
}

public class TableOrderIntakeService : ITableOrderIntakeService
{
    private readonly ITableOrderingService _tableOrderingService;
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;
    /// <summary>
    /// Order ids this till has already claimed; SelectToAcknowledge receives it so they are not
    /// claimed and printed again on later cycles.
    /// </summary>
    private readonly HashSet<Guid> _handled = new();
    private readonly object _lock = new();

    public TableOrderIntakeService(
        ITableOrderingService tableOrderingService,
        ISessionService sessionService,
        IPrintService printService)
    {
        _tableOrderingService = tableOrderingService;
        _sessionService = sessionService;
        _printService = printService;
    }

    public async Task<IReadOnlyList<Guid>> ProcessAsync(IReadOnlyList<TableTabDto> tabs)
    {
        // Without a store and a terminal in the session nothing can be claimed, so the cycle
        // returns an empty list.
        if (_sessionService.StoreId is not { } storeId || _sessionService.PosTerminalId is not { } terminalId)
            return Array.Empty<Guid>();

        List<TableOrderDto> pending;
        lock (_lock)
        {
            // The set is only read under the lock here; the network calls below run outside it so
            // a slow server never holds the lock.
            pending = TableOrderIntake.SelectToAcknowledge(tabs, terminalId, _handled);
        }

        var acknowledged = new List<Guid>();
        foreach (var order in pending)
        {
            try
            {
                var acked = await _tableOrderingService.AcknowledgeAsync(
                    storeId, order.OrderId, terminalId);

                if (!acked)
                    continue; // outro terminal reivindicou entre pegar e reivindicar

                lock (_lock)
                {
                    // Added only after the server confirms the claim, so a failed or refused claim
                    // is retried on the next cycle.
                    _handled.Add(order.OrderId);
                }

                acknowledged.Add(order.OrderId);

                // The ticket prints after the id is recorded; if printing throws, the order stays
                // claimed and is not printed again.
                await _printService.PrintKitchenTicketAsync(
                    TableOrderIntake.BuildTicket(order, _sessionService.StoreName), bypassEnabledCheck: true);
            }
            catch (Exception)
            {
                // offline/servidor: deixa sem reivindicar para retentar no proximo ciclo
            }
        }

        return acknowledged;
    }

    /// <summary>
    /// Clearing the set lets orders already claimed be selected again.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _handled.Clear();
        }
    }
}
