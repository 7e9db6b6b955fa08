using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Brilalin.LordaZo.Core.Services.Interfaces;
using System.Linq;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Service for managing orders via event sourcing.
/// Publishes OrderCreated and OrderCancelled events.
/// Order is NEVER persisted directly to database - only via sync.
/// </summary>
public class OrderService : IOrderService
{
    private readonly IEventPublisher _eventPublisher;
    private readonly ISessionService _sessionService;

    public OrderService(
        IEventPublisher eventPublisher,
        ISessionService sessionService)
    {
        _eventPublisher = eventPublisher;
        _sessionService = sessionService;
    }

    /// <summary>
    /// Each overload draws a fresh Guid, so every call publishes a new order; retrying after a
    /// failure creates a second OrderCreated rather than repeating the first.
    /// </summary>
    public Task<Guid> CreateOrderAsync(
        List<CartItemDto> items,
        List<PaymentData>? payments = null,
        bool emitFiscalDocument = false,
        decimal deliveryFee = 0m,
        Guid? customerOrderId = null)
        => CreateOrderCoreAsync(Guid.NewGuid(), items, payments, emitFiscalDocument, deliveryFee, customerOrderId, null);

    // Variante que aceita TableSaleLink para vincular o OrderCreated às vendas de mesa.
    public Task<Guid> CreateOrderAsync(
        List<CartItemDto> items,
        List<PaymentData>? payments,
        bool emitFiscalDocument,
        decimal deliveryFee,
        Guid? customerOrderId,
        TableSaleLink? tableSale)
        => CreateOrderCoreAsync(Guid.NewGuid(), items, payments, emitFiscalDocument, deliveryFee, customerOrderId, tableSale);

    // Cria a venda de mesa com o OrderId JÁ reservado no checkout, para o bill
    // imprimido na entrada da comanda conter o MESMO DocumentId do Document canônico.
    public Task<Guid> CreateOrderWithIdAsync(
        Guid orderId,
        List<CartItemDto> items,
        List<PaymentData>? payments,
        bool emitFiscalDocument,
        decimal deliveryFee,
        Guid? customerOrderId,
        TableSaleLink? tableSale)
        => CreateOrderCoreAsync(orderId, items, payments, emitFiscalDocument, deliveryFee, customerOrderId, tableSale);

    /// <summary>
    /// The orderId becomes the event's aggregate id, so whatever the caller passes is the id the
    /// order is published and later cancelled under.
    /// </summary>
    private async Task<Guid> CreateOrderCoreAsync(
        Guid orderId,
        List<CartItemDto> items,
        List<PaymentData>? payments,
        bool emitFiscalDocument,
        decimal deliveryFee,
        Guid? customerOrderId,
        TableSaleLink? tableSale)
    {
        // Both ids are needed for the payload and for routing the event, so the check runs before
        // anything is built; without an open store and register nothing is published.
        if (!_sessionService.StoreId.HasValue || !_sessionService.CashRegisterId.HasValue)
            throw new InvalidOperationException("Session is invalid. No active cash register.");

        var orderPayload = new OrderCreatedEventPayload
        {
            Order = new OrderData
            {
                StoreId = _sessionService.StoreId.Value,
                CashRegisterId = _sessionService.CashRegisterId.Value,
                PosTerminalId = _sessionService.PosTerminalId,
                CashierId = _sessionService.UserId ?? Guid.Empty,
                EmitFiscalDocument = emitFiscalDocument,
                DeliveryFee = deliveryFee,
                // Vincula o OrderCreated ao EVENTO CustomerOrderCreated
                // de origem (propagado pelo orchestrator do sync via reverse-lookup), ou null
                // em venda-balcão. Projetores for-each seguram até a CO aterrissar.
                CustomerOrderId = customerOrderId,
                // Vincula o OrderCreated diretamente às vendas de mesa para que
                // o OrderProjector leia direto da tabela TableOrders sem reconstruir por PayloadJson.
                // TableTabId carrega o Guid da comanda da mesa (antes ficava null e era sempre null
                // no SQL).
                TableTabId = tableSale?.TableTabId,
                TableOrderIds = tableSale?.TableOrderIds.ToList(),
                OrderItems = items.Select(MapToOrderItemData).ToList()
            },
            Payments = payments ?? []
        };

        // The last two arguments route the event by store and register; they repeat the ids
        // already inside the payload.
        await _eventPublisher.PublishAsync(
            orderId.ToString(),
            "Order",
            "OrderCreated",
            orderPayload,
            _sessionService.StoreId.Value.ToString(),
            _sessionService.CashRegisterId.Value.ToString());

        return orderId;
    }

    /// <summary>
    /// Cancelling only publishes an event; no local check is made that the order exists or is not
    /// already cancelled.
    /// </summary>
    public async Task CancelOrderAsync(Guid orderId, string reason, bool returnToStock = true)
    {
        if (!_sessionService.StoreId.HasValue || !_sessionService.CashRegisterId.HasValue)
            throw new InvalidOperationException("Session is invalid. No active cash register.");

        var cancelPayload = new OrderCancelledEventPayload
        {
            OrderId = orderId.ToString(),
            Reason = reason,
            CancelledById = (_sessionService.UserId ?? Guid.Empty).ToString(),
            CancelledAt = DateTime.UtcNow,
            StockPolicy = returnToStock ? "ReturnToStock" : "KeepConsumed"
        };

        await _eventPublisher.PublishAsync(
            orderId.ToString(),
            "Order",
            "OrderCancelled",
            cancelPayload,
            _sessionService.StoreId.Value.ToString(),
            _sessionService.CashRegisterId.Value.ToString());
    }

    /// <summary>
    /// Maps a cart line to the event shape; empty collections become null instead of empty lists.
    /// </summary>
    private static OrderItemData MapToOrderItemData(CartItemDto item)
    {
        VariationData? variation = null;
        // A variation is kept only when it has both an id and a label; an id without text is
        // dropped. The type is always written as "Size".
        if (item.VariationId.HasValue && !string.IsNullOrEmpty(item.VariationText))
        {
            variation = new VariationData
            {
                VariationId = item.VariationId.Value,
                VariationType = "Size",
                VariationValue = item.VariationText,
                PriceAdjustment = item.VariationPriceAdjustment
            };
        }

        return new OrderItemData
        {
            ProductId = item.ProductId,
            ProductName = item.ProductName,
            ProductSku = item.ProductSku,
            ProductBasePrice = item.BasePrice,
            ProductCurrency = "BRL",
            ProductType = string.IsNullOrEmpty(item.ProductType) ? "Finished" : item.ProductType, // Preserve type for DB mapping
            Quantity = item.Quantity,
            Variation = variation,
            Addons = item.SelectedAddons.Any() ? item.SelectedAddons.Select(MapAddon).ToList() : null,
            SelectedPackagingIds = item.SelectedPackagingIds.Any() ? item.SelectedPackagingIds : null,
            VariantId = item.VariantId,
            ComboComponents = item.ComboComponents.Any()
                ? item.ComboComponents.Select(c => new ComboComponentData
                {
                    ComboItemId = c.ComboItemId,
                    FinishedProductId = c.ComponentProductId,
                    Quantity = c.Quantity,
                    Variation = c.SelectedVariation == null ? null : new VariationData
                    {
                        VariationId = c.SelectedVariation.Id,
                        VariationType = c.SelectedVariation.VariationType,
                        VariationValue = c.SelectedVariation.VariationValue,
                        // Combos com preço fixo ignoram o update da variação:
                        // zera o ajuste preservando SelectedVariation (destino do estoque).
                        PriceAdjustment = c.VariationIsFixed ? 0m : c.SelectedVariation.PriceAdjustment,
                    },
                    Addons = c.SelectedAddons.Any() ? c.SelectedAddons.Select(MapAddon).ToList() : null
                }).ToList()
                : null
        };
    }

    /// <summary>
    /// The base and effective prices both take AdditionalPrice, and a missing inclusion type
    /// becomes "Optional".
    /// </summary>
    private static AddonData MapAddon(SelectedAddonItem sa) => new()
    {
        AddonId = sa.Addon.AddonProductId,
        Name = sa.Addon.AddonProductName,
        BasePrice = sa.Addon.AdditionalPrice,
        EffectivePrice = sa.Addon.AdditionalPrice,
        InclusionType = sa.Addon.InclusionType ?? "Optional",
        Quantity = sa.Quantity
    };
}
