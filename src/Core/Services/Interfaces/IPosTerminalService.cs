/*
 * POS terminals of a store: create one for a machine identifier, list them (active only by
 * default), fetch one by id, validate one, and claim one by machine identifier.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.PosTerminal;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IPosTerminalService
{
    Task<PosTerminalResponse?> CreateTerminalAsync(Guid storeId, string name, string machineIdentifier);
    Task<List<PosTerminalResponse>> GetTerminalsByStoreAsync(Guid storeId, bool activeOnly = true);
    Task<PosTerminalResponse?> GetTerminalByIdAsync(Guid storeId, Guid terminalId);
    Task<TerminalValidationResult> ValidateTerminalAsync(Guid storeId, Guid terminalId);
    Task<PosTerminalResponse?> ClaimTerminalAsync(Guid storeId, string machineIdentifier);
}
