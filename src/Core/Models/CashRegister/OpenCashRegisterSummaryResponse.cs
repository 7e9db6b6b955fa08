/*
 * Immutable record describing an open cash register: its store, terminal and owner, when it
 * opened, and its starting cash amount and currency.
 */
using System;

namespace Brilalin.LordaZo.Core.Models.CashRegister;

public record OpenCashRegisterSummaryResponse(
    Guid Id,
    Guid StoreId,
    Guid PosTerminalId,
    string TerminalName,
    Guid OwnerId,
    string OwnerName,
    DateTime OpenedAt,
    decimal InitialCashAmount,
    string Currency);
