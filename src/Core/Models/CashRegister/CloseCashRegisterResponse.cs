/*
 * Result of closing a cash register: owner, open and close times, per-payment-method closing
 * entries.
 */
namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// Only the first six fields are required; float and movement fields default to null, IsOffline to
/// false.
/// </summary>
public record CloseCashRegisterResponse(
    Guid CashRegisterId,
    Guid OwnerId,
    string OwnerName,
    DateTime OpenedAt,
    DateTime ClosedAt,
    List<PaymentMethodClosingEntry> ClosingEntries,
    bool IsOffline = false,
    decimal? InitialCashAmount = null,
    List<CashMovementResponse>? Movements = null,
    decimal? ExpectedClosingFloat = null,
    decimal? ClosingFloat = null,
    decimal? ClosingFloatDifference = null
);
