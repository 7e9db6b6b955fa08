using System.Globalization;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Regra pura do <see cref="DeliverySaleIntakeService"/>: quais pedidos do feed ainda faltam
/// tratar, qual ticket imprimir e como montar o ticket de cozinha. Isolada do
/// polling/impressão para ser testável sem DI.
/// </summary>
public static class DeliverySaleIntake
{
    public static List<TerminalFeedEntryDto> SelectPending(TerminalFeedDto? feed, ISet<Guid> alreadyHandled)
    {
        if (feed == null) return [];

        // Entries without an order or with an empty order id are skipped, since `OrderId` is the
        // key for acknowledgement and for `_handled`.
        return feed.Orders
            .Where(e => e.Order != null && e.Order.OrderId != Guid.Empty)
            .Where(e => !alreadyHandled.Contains(e.Order.OrderId))
            .ToList();
    }

    /// <summary>
    /// Decide se a confirmação pode ser imprimida. Só pedidos vivos (<c>IsLive</c>) geram ticket.
    /// </summary>
    public static bool ShouldPrint(TerminalFeedEntryDto entry) => entry.IsLive;

    /// <summary>
    /// Decide o ticket da confirmação: nenhum quando o pedido não está vivo; a via cozinha
    /// comum quando outro terminal aceitou; impressão forçada quando o aceite foi nesta
    /// máquina ou quando este é o terminal de tickets.
    /// </summary>
    public static TicketPrint DecideTicket(
        TerminalFeedEntryDto entry,
        ISet<Guid> acceptedHere)
    {
        if (!ShouldPrint(entry))
        {
            return TicketPrint.None;
        }

        // Only an order accepted on another terminal, arriving at a terminal that is not the
        // ticket terminal, gets the ordinary kitchen copy. Acceptance here or the ticket-terminal
        // flag yields `Always`, which `ProcessAsync` passes on as `bypassEnabledCheck`.
        return !acceptedHere.Contains(entry.DeliveryOrderId) && !entry.IsTicketTerminal
            ? TicketPrint.KitchenCopy
            : TicketPrint.Always;
    }

    /// <summary>
    /// Ticket de cozinha todo gerado em C#: local do pedido, contato, endereço (só delivery),
    /// itens com formato do orçamento (grade, adicionais, combo) e composição da conta.
    /// </summary>
    public static KitchenTicketData BuildTicket(TerminalFeedEntryDto entry, string? storeName)
    {
        var order = entry.Order;

        return new KitchenTicketData
        {
            StoreName = storeName ?? string.Empty,
            OrderNumber = string.IsNullOrWhiteSpace(order.OrderNumber) ? entry.DisplayId : order.OrderNumber,
            OrderDate = (order.OrderDate == default ? DateTime.UtcNow : order.OrderDate).ToLocalTime(),
            OriginLabel = BuildOriginLabel(entry.OrderType, entry.Channel, entry.DisplayId),
            CustomerName = NullIfBlank(entry.CustomerName),
            CustomerPhone = PrintablePhone(entry.CustomerPhone),
            DeliveryAddress = PrintableAddress(entry.OrderType, entry.DeliveryAddress),
            Notes = BuildNotes(entry.Notes, entry.DeliveryObservations, entry.ItemNotes),
            Items = order.OrderItems.Select(BuildItem).ToList(),
            Bill = BuildBill(
                itemsTotal: entry.ItemsTotal ?? order.OrderItems.Sum(i => i.Subtotal),
                deliveryFee: entry.DeliveryFee,
                discount: entry.TotalDiscount ?? 0m,
                grandTotal: entry.GrandTotal,
                payments: entry.Payments)
        };
    }

    /// <summary>
    /// Reimpressão pelo histórico de delivery: o detalhe do pedido carrega o resumo achatado
    /// dos itens, então o mesmo formato de <see cref="KitchenTicketData"/> serve.
    /// </summary>
    public static KitchenTicketData BuildReprintTicket(DeliveryOrderDto order, string? storeName)
    {
        return new KitchenTicketData
        {
            StoreName = storeName ?? string.Empty,
            OrderNumber = order.DisplayId,
            OrderDate = order.CreatedAt.ToLocalTime(),
            OriginLabel = BuildOriginLabel(order.OrderType, order.Channel, order.DisplayId),
            CustomerName = NullIfBlank(order.CustomerName),
            CustomerPhone = PrintablePhone(order.CustomerPhone),
            DeliveryAddress = PrintableAddress(order.OrderType, order.DeliveryAddress),
            Notes = BuildNotes(order.Notes, order.DeliveryObservations),
            Items = order.Items.Select(i => new KitchenTicketItem
            {
                ProductName = i.ProductName,
                Quantity = i.Quantity,
                // "- item" por linha — mesmo prefixo do builder de delivery.
                DetailLines = SummaryLines(i.SelectionSummary),
                Note = NullIfBlank(i.Observations?.Trim()),
                LineTotal = i.LineTotal
            }).ToList(),
            Bill = BuildBill(
                itemsTotal: order.ItemsTotal,
                deliveryFee: order.DeliveryFee,
                discount: order.ChannelSponsoredDiscount + order.StoreSponsoredDiscount,
                grandTotal: order.GrandTotal,
                payments: order.Payments)
        };
    }

    public static KitchenTicketBill BuildBill(
        decimal itemsTotal,
        decimal deliveryFee,
        decimal discount,
        decimal? grandTotal,
        IEnumerable<DeliveryOrderPaymentDto>? payments)
    {
        return new KitchenTicketBill
        {
            ItemsTotal = itemsTotal,
            DeliveryFee = deliveryFee,
            Discount = discount,
            Total = grandTotal is > 0 ? grandTotal.Value : itemsTotal + deliveryFee - discount,
            Payments = (payments ?? [])
                .Select(p => new KitchenTicketPayment
                {
                    Description = string.IsNullOrWhiteSpace(p.Description) ? p.Method : p.Description!.Trim(),
                    Amount = p.Amount,
                    IsCash = string.Equals(p.Method, "CASH", StringComparison.OrdinalIgnoreCase),
                    IsPrepaid = p.IsPrepaid,
                    ChangeFor = p.ChangeFor,
                    ChangeAmount = p.ChangeAmount
                })
                .ToList()
        };
    }

    /// <summary>
    /// For example, ("Delivery", "OwnMenu", "123") gives "DELIVERY - CARDAPIO #123". A null channel
    /// leaves "DELIVERY - " with nothing after the dash. Unknown channels print upper-cased as they
    /// come.
    /// </summary>
    public static string BuildOriginLabel(string orderType, string channel, string displayId)
        => (orderType switch
            {
                "Delivery" => "DELIVERY",
                "Takeout" or "Pickup" => "RETIRADA",
                "DineIn" => "NO LOCAL",
                _ => "PEDIDO"
            })
            + " - "
            + (channel switch
            {
                "OwnMenu" => "CARDAPIO",
                null => string.Empty,
                _ => channel.ToUpperInvariant()
            })
            + (string.IsNullOrWhiteSpace(displayId) ? string.Empty : $" #{displayId}");

    public static string? BuildNotes(string? notes, string? deliveryObservations, IEnumerable<string?>? itemNotes = null)
    {
        // Parts are trimmed and deduplicated ignoring case, and the first spelling is kept. "Sem
        // cebola" and " sem cebola" print once; the parts are joined with " | ".
        var distinct = new[] { notes, deliveryObservations }.Concat(itemNotes ?? [])
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no non-blank part, the ticket gets null rather than an empty string.
        return distinct.Count == 0 ? null : string.Join(" | ", distinct);
    }

    /// <summary>
    /// Telefone vazio ou "-" significa sem informação e não sai no ticket.
    /// </summary>
    public static string? PrintablePhone(string? phone)
    {
        var value = phone?.Trim();
        // "-" is treated as the "no phone" placeholder, the same as empty.
        return string.IsNullOrEmpty(value) || value == "-" ? null : value;
    }

    /// <summary>
    /// Só pedido de delivery imprime endereço.
    /// </summary>
    public static string? PrintableAddress(string orderType, string? address)
        => orderType == "Delivery" ? NullIfBlank(address?.Trim()) : null;

    private static KitchenTicketItem BuildItem(OrderResultItemDto item)
    {
        return new KitchenTicketItem
        {
            ProductName = item.ProductSnapshot.Name,
            Quantity = item.Quantity,
            VariationText = item.VariationSnapshot?.VariationValue
                            ?? NullIfBlank(item.ProductSnapshot.BaseVariationLabel),
            Addons = item.AddonSnapshots is { Count: > 0 }
                ? item.AddonSnapshots.Select(DescribeAddon).ToList()
                : null,
            ComboComponents = item.ComboComponents is { Count: > 0 }
                ? item.ComboComponents.Select(DescribeComponent).ToList()
                : null,
            LineTotal = item.Subtotal
        };
    }

    private static readonly char[] SummarySeparators = ['·', '•'];

    private static string DescribeAddon(OrderAddonSnapshotDto addon)
        => addon.Quantity > 1
            ? $"{addon.Quantity.ToString(CultureInfo.InvariantCulture)}x {addon.Name}"
            : addon.Name;

    private static string DescribeComponent(OrderComboComponentDto component)
    {
        // Component text builds up in a fixed order: quantity and name, then "(variation)", then
        // ": addon, addon". For example, "2x Bolo (Grande): Granulado".
        var line = component.Quantity > 1
            ? $"{component.Quantity.ToString(CultureInfo.InvariantCulture)}x {component.ProductName}"
            : component.ProductName;
        if (!string.IsNullOrWhiteSpace(component.Variation?.VariationValue))
        {
            line = $"{line} ({component.Variation!.VariationValue})";
        }

        if (component.Addons is { Count: > 0 })
        {
            line = $"{line}: {string.Join(", ", component.Addons.Select(DescribeAddon))}";
        }

        return line;
    }

    /// <summary>
    /// Resumo achatado ("Combo: Bolo de pote: Brigadeiro + Morango · Bebidas: Suco Goiaba")
    /// vira uma linha "- " por bloco.
    /// </summary>
    public static List<string>? SummaryLines(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return null;

        // "A · B • C" becomes "- A", "- B", "- C". Empty pieces between adjacent separators are
        // dropped.
        var lines = summary
            .Split(SummarySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => $"- {part}")
            .ToList();
        // A summary made only of separators yields null, the same as a blank summary.
        return lines.Count == 0 ? null : lines;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// Busca os pedidos do feed do terminal, acusa o recebimento de cada um e imprime a
/// confirmação da cozinha conforme <see cref="DeliverySaleIntake.DecideTicket"/>.
/// </summary>
public class DeliverySaleIntakeService : IDeliverySaleIntakeService
{
    private readonly IDeliveryService _deliveryService;
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;

    private int _running;
    private readonly HashSet<Guid> _handled = [];
    private readonly HashSet<Guid> _acceptedHere = [];

    public DeliverySaleIntakeService(
        IDeliveryService deliveryService,
        ISessionService sessionService,
        IPrintService printService)
    {
        _deliveryService = deliveryService;
        _sessionService = sessionService;
        _printService = printService;
    }

    /// <inheritdoc />
    public async Task<int> ProcessAsync()
    {
        // Without both a store and a terminal in the session, nothing is fetched and zero is
        // reported.
        if (_sessionService.StoreId is not { } storeId ||
            _sessionService.PosTerminalId is not { } terminalId)
            return 0;

        // Reentrância: um ciclo ainda em andamento impede outro simultâneo.
        if (Interlocked.Exchange(ref _running, 1) == 1) return 0;
        try
        {
            var feed = await _deliveryService.GetTerminalFeedAsync(storeId, terminalId);
            var pending = DeliverySaleIntake.SelectPending(feed, _handled);

            var acknowledged = 0;
            foreach (var entry in pending)
            {
                var orderId = entry.Order.OrderId;
                if (!await _deliveryService.AcknowledgeAsync(storeId, orderId, terminalId))
                {
                    continue;
                }

                // The order is marked handled only after the acknowledgement succeeds. A refused
                // acknowledgement leaves it out of `_handled`, so the next cycle selects it again.
                _handled.Add(orderId);
                acknowledged++;

                TicketPrint ticket;
                lock (_acceptedHere)
                {
                    ticket = DeliverySaleIntake.DecideTicket(entry, _acceptedHere);
                    // The accepted-here mark is consumed by this decision and not left to linger,
                    // so it affects exactly one ticket for this order. The lock matches
                    // `MarkAcceptedHere` and `ForgetAcceptedHere`, which may run outside the
                    // polling cycle.
                    _acceptedHere.Remove(entry.DeliveryOrderId);
                }

                if (ticket != TicketPrint.None)
                {
                    // The print runs after `_handled.Add`. A failed print is therefore never
                    // retried by a later cycle; reprinting goes through `BuildReprintTicket`.
                    await PrintTicketAsync(entry, bypassEnabledCheck: ticket == TicketPrint.Always);
                }
            }

            return acknowledged;
        }
        catch (Exception)
        {
            // Falha de rede ou backend offline: o pedido não foi acusado e será tentado de
            // novo no próximo ciclo.
            return 0;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <inheritdoc />
    public void MarkAcceptedHere(Guid deliveryOrderId)
    {
        lock (_acceptedHere)
        {
            _acceptedHere.Add(deliveryOrderId);
        }
    }

    /// <inheritdoc />
    public void ForgetAcceptedHere(Guid deliveryOrderId)
    {
        lock (_acceptedHere)
        {
            _acceptedHere.Remove(deliveryOrderId);
        }
    }

    private async Task PrintTicketAsync(TerminalFeedEntryDto entry, bool bypassEnabledCheck)
    {
        try
        {
            var ticket = DeliverySaleIntake.BuildTicket(entry, _sessionService.StoreName);
            await _printService.PrintKitchenTicketAsync(ticket, bypassEnabledCheck);
        }
        catch (Exception)
        {
            // Uma falha de impressão não desfaz o aceite.
        }
    }
}
