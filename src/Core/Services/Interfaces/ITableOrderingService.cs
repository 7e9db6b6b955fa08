/*
 * Table tabs of a store: list open tabs, acknowledge an order per terminal, bill chosen orders
 * under a sale order id, cancel a tab with a reason and leader PIN, and build a cart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ITableOrderingService
{
    Task<List<TableTabDto>> GetOpenTabsAsync(Guid storeId);
    Task<bool> AcknowledgeAsync(Guid storeId, Guid orderId, Guid terminalId);
    Task<(BillTableTabResultDto? Result, string? Error)> BillAsync(Guid storeId, Guid tabId, Guid saleOrderId, IReadOnlyList<Guid> orderIds);
    Task<(TableTabDto? Tab, string? Error)> CancelAsync(Guid storeId, Guid tabId, string reason, string leaderPin);
    Task<TableCartResult> BuildCartAsync(TableTabDto tab);
}
