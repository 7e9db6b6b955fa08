/*
 * Mutable state of the signed-in session: user, enabled modules, store, cash register, terminal,
 * local preferences, printer charset, role, offline flag and local session id. It also offers
 * queries for an active register, enabled module keys and whether the active register can be
 * closed, plus applying a user context and clearing the session.
 */
using System;
using System.Collections.Generic;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.Preferences;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ISessionService
{
    Guid? UserId { get; set; }
    string? UserEmail { get; set; }
    IReadOnlySet<string> EnabledModules { get; set; }
    Guid? StoreId { get; set; }
    Guid? CashRegisterId { get; set; }
    /// <summary>
    /// Ownership is held both as this flag and as the owner's user id, which may be null.
    /// </summary>
    bool IsCashRegisterOwner { get; set; }
    Guid? CashRegisterOwnerUserId { get; set; }
    Guid? PosTerminalId { get; set; }
    string? StoreName { get; set; }
    string? CashierName { get; set; }
    PrinterSettings PrinterSettings { get; set; }
    ImagePreferences ImagePreferences { get; set; }
    SalesFlowPreferences SalesFlowPreferences { get; set; }
    PrinterCharset PrinterCharset { get; set; }
    ScannerPreferences ScannerPreferences { get; set; }
    UserRole CurrentRole { get; set; }
    bool IsOffline { get; set; }
    Guid? LocalSessionId { get; set; }

    bool HasActiveCashRegister();
    bool IsModuleEnabled(string moduleKey);
    void ApplyUserContext(UserContextResponse userContext);
    bool CanCloseActiveCashRegister();
    void ClearSession();
}
