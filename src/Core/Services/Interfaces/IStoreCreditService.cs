/*
 * Store credit codes: check server reachability, look up a code, hold an amount of it against an
 * order, release that hold by id, and read an order's returned amount.
 */
using System;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Exchanges;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IStoreCreditService
{
    Task<bool> IsServerReachableAsync();
    Task<StoreCreditCallResult<StoreCreditLookupDto>> LookupAsync(Guid storeId, string code);
    Task<StoreCreditCallResult<StoreCreditHoldDto>> HoldAsync(Guid storeId, string code, Guid orderId, decimal amount, Guid? posTerminalId);
    Task<bool> ReleaseHoldAsync(Guid storeId, Guid holdId);
    Task<decimal?> GetReturnedAmountAsync(Guid storeId, Guid orderId);
}
