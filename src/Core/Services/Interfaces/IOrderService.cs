/*
 * Creates sale orders from cart items with optional payments and returns the order id, and cancels
 * orders with a reason, where returnToStock defaults to true. The creation overloads differ in
 * whether a table sale link is passed and whether the caller supplies the order id itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IOrderService
{
    Task<Guid> CreateOrderAsync(
        List<CartItemDto> items,
        List<PaymentData>? payments = null,
        bool emitFiscalDocument = false,
        decimal deliveryFee = 0m,
        Guid? customerOrderId = null);

    Task<Guid> CreateOrderAsync(
        List<CartItemDto> items,
        List<PaymentData>? payments,
        bool emitFiscalDocument,
        decimal deliveryFee,
        Guid? customerOrderId,
        TableSaleLink? tableSale);

    Task<Guid> CreateOrderWithIdAsync(
        Guid orderId,
        List<CartItemDto> items,
        List<PaymentData>? payments,
        bool emitFiscalDocument,
        decimal deliveryFee,
        Guid? customerOrderId,
        TableSaleLink? tableSale);

    Task CancelOrderAsync(Guid orderId, string reason, bool returnToStock = true);
}
