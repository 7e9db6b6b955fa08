/*
 * Contract for a store's delivery operation. It covers a session tied to a cash register and a
 * default fee, polling the queue, and moving orders through accept, advance, cancel, reject or
 * sale retry. It also covers per-terminal feeds and acknowledgements, today's completed orders,
 * and pausing menu products or add-ons. Calls that change an order return either the updated order
 * or an error string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Delivery;
using Brilalin.LordaZo.Core.Models.Delivery;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IDeliveryService
{
    Task<(DeliverySessionDto? Session, string? Error)> OpenSessionAsync(Guid storeId, Guid cashRegisterId, decimal defaultDeliveryFee);
    Task<(bool Success, string? Error)> CloseSessionAsync(Guid storeId);
    Task<DeliveryQueueDto?> PollQueueAsync(Guid storeId);
    Task<(DeliveryOrderDto? Order, string? Error)> AcceptAsync(Guid storeId, Guid deliveryOrderId, string? paymentMethod = null);
    /// <summary>
    /// The step is a free string, so its accepted values are set by the implementation and not by
    /// this signature.
    /// </summary>
    Task<(DeliveryOrderDto? Order, string? Error)> AdvanceAsync(Guid storeId, Guid deliveryOrderId, string step);
    Task<(DeliveryOrderDto? Order, string? Error)> CancelAsync(Guid storeId, Guid deliveryOrderId, string reason);
    Task<(DeliveryOrderDto? Order, string? Error)> RejectAsync(Guid storeId, Guid deliveryOrderId, string reason);
    Task<TerminalFeedDto?> GetTerminalFeedAsync(Guid storeId, Guid terminalId);
    Task<bool> AcknowledgeAsync(Guid storeId, Guid orderId, Guid terminalId);
    Task<CompletedTodayDto?> GetCompletedTodayAsync(Guid storeId);
    Task<(DeliveryOrderDto? Order, string? Error)> RetrySaleAsync(Guid storeId, Guid deliveryOrderId);
    /// <summary>
    /// Sets a product as sold out or available again, with the pause lasting Today unless another
    /// MenuPauseDuration is passed.
    /// </summary>
    Task<MenuPauseResultDto?> SetProductSoldOutAsync(Guid storeId, Guid productId, bool soldOut, MenuPauseDuration duration = MenuPauseDuration.Today);
    Task<MenuPauseResultDto?> SetAddonSoldOutAsync(Guid storeId, Guid addonId, bool soldOut, MenuPauseDuration duration = MenuPauseDuration.Today);
    Task<IReadOnlyList<MenuAddonAvailabilityDto>> GetMenuAddonAvailabilityAsync(Guid storeId);
}
