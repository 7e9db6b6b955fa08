/*
 * Contract for the cash register lifecycle on a store's POS terminals. It covers opening with an
 * initial cash amount, closing with counted amounts, reading sync state, reports and open
 * summaries, and attaching or detaching terminals.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ICashRegisterService
{
    Task<CashRegisterResponse?> OpenCashRegisterAsync(Guid storeId, Guid posTerminalId, decimal initialCashAmount);

    /// <summary>
    /// Closing takes a count per payment method, and the terminal id and options are optional; a
    /// failure comes back as the Error string instead of a response.
    /// </summary>
    Task<(CloseCashRegisterResponse? Response, string? Error)> CloseCashRegisterAsync(
        Guid storeId,
        Guid cashRegisterId,
        List<PaymentMethodCount> paymentCounts,
        Guid? posTerminalId = null,
        CloseCashRegisterOptions? options = null);

    Task<CashRegisterSyncStateResponse?> GetCashRegisterSyncStateAsync(Guid storeId, Guid cashRegisterId);
    Task<CashRegisterResponse?> GetOpenCashRegisterByTerminalAsync(Guid storeId, Guid posTerminalId);
    Task<CloseCashRegisterResponse?> GetCashRegisterReportAsync(Guid storeId, Guid cashRegisterId);
    /// <summary>
    /// Gives only a yes or no on whether a locally held register id is valid for the store.
    /// </summary>
    Task<bool> ValidateLocalCashRegisterAsync(Guid storeId, Guid localCashRegisterId);
    Task<OpenCashRegisterSummaryResponse?> GetOpenCashRegisterSummaryAsync(Guid storeId, Guid cashRegisterId);
    Task<List<OpenCashRegisterSummaryResponse>> GetOpenCashRegistersByStoreAsync(Guid storeId);
    Task<AttachedTerminalResponse?> AttachTerminalAsync(Guid storeId, Guid cashRegisterId, Guid posTerminalId);
    Task<DetachOutcome?> DetachTerminalAsync(Guid storeId, Guid cashRegisterId, Guid posTerminalId);
}
