/*
 * Holds the current session's state as settable properties: user, store, cash register, terminal,
 * preferences and the offline flag. It also has small helpers that answer questions from that
 * state. ApplyUserContext fills the email and the module set from a server response. ClearSession
 * resets identity, store, register, role and offline fields, but leaves the printer charset and
 * the three preference objects unchanged.
 */
using System;
using System.Collections.Generic;
using Brilalin.LordaZo.Core.Auth;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.Preferences;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services
{
    public class SessionService : ISessionService
    {
        /// <summary>
        /// Shared empty set so EnabledModules is never null before login or after clearing.
        /// </summary>
        private static readonly IReadOnlySet<string> EmptyModules = new HashSet<string>();

        public Guid? UserId { get; set; }
        public string? UserEmail { get; set; }
        public IReadOnlySet<string> EnabledModules { get; set; } = EmptyModules;
        public Guid? StoreId { get; set; }
        public Guid? CashRegisterId { get; set; }
        public bool IsCashRegisterOwner { get; set; } = true;
        public Guid? CashRegisterOwnerUserId { get; set; }
        public Guid? PosTerminalId { get; set; }
        public string? StoreName { get; set; }
        public string? CashierName { get; set; }
        public PrinterSettings? PrinterSettings { get; set; }
        public UserRole CurrentRole { get; set; } = UserRole.Unknown;
        public ImagePreferences ImagePreferences { get; set; } = new();
        public SalesFlowPreferences SalesFlowPreferences { get; set; } = new();
        public PrinterCharset PrinterCharset { get; set; } = PrinterCharset.Cp860;
        public ScannerPreferences ScannerPreferences { get; set; } = new();

        public bool IsOffline { get; set; }
        public Guid? LocalSessionId { get; set; }

        public bool HasActiveCashRegister() => CashRegisterId.HasValue;

        /// <summary>
        /// Passes both the email and the module set to ModuleAccess.IsEnabled.
        /// </summary>
        public bool IsModuleEnabled(string moduleKey) =>
            ModuleAccess.IsEnabled(moduleKey, UserEmail, EnabledModules);

        public void ApplyUserContext(UserContextResponse userContext)
        {
            UserEmail = userContext.Email;
            // The module set comes from ModuleAccess.Resolve over the response's module list and
            // its DeliveryReleased value.
            EnabledModules = ModuleAccess.Resolve(userContext.EnabledModules, userContext.DeliveryReleased);
        }

        /// <summary>
        /// Permits closing when either the owner or the current user is unknown; otherwise only the
        /// owning user may close.
        /// </summary>
        public bool CanCloseActiveCashRegister()
        {
            if (CashRegisterOwnerUserId is null || UserId is null)
            {
                return true;
            }

            return CashRegisterOwnerUserId == UserId;
        }

        /// <summary>
        /// IsCashRegisterOwner goes back to true, matching its initial value, not false.
        /// </summary>
        public void ClearSession()
        {
            UserId = null;
            UserEmail = null;
            EnabledModules = EmptyModules;
            StoreId = null;
            CashRegisterId = null;
            IsCashRegisterOwner = true;
            CashRegisterOwnerUserId = null;
            PosTerminalId = null;
            StoreName = null;
            CashierName = null;
            PrinterSettings = null;
            CurrentRole = UserRole.Unknown;
            IsOffline = false;
            LocalSessionId = null;
        }
    }
}
