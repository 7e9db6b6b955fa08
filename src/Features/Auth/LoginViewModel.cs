using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.PosTerminal;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Features.CashRegister;
using Brilalin.LordaZo.Features.Setup;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Auth;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISessionService _sessionService;
    private readonly PosTerminalStorage _terminalStorage;
    private readonly CashRegisterStorage _cashRegisterStorage;
    private readonly ICashRegisterService _cashRegisterService;
    private readonly IPosTerminalService _posTerminalService;
    private readonly ApiClient _apiClient;
    private readonly PrinterSettingsStorage _printerStorage;
    private readonly ISyncService _syncService;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    public LoginViewModel(
        IAuthService authService,
        IServiceProvider serviceProvider,
        ISessionService sessionService,
        PosTerminalStorage terminalStorage,
        CashRegisterStorage cashRegisterStorage,
        ICashRegisterService cashRegisterService,
        IPosTerminalService posTerminalService,
        ApiClient apiClient,
        PrinterSettingsStorage printerStorage,
        ISyncService syncService,
        IServiceScopeFactory scopeFactory)
    {
        _authService = authService;
        _serviceProvider = serviceProvider;
        _sessionService = sessionService;
        _terminalStorage = terminalStorage;
        _cashRegisterStorage = cashRegisterStorage;
        _cashRegisterService = cashRegisterService;
        _posTerminalService = posTerminalService;
        _apiClient = apiClient;
        _printerStorage = printerStorage;
        _syncService = syncService;
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;

        // Whitespace-only input counts as empty, and no server call is made.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Por favor, preencha email e senha.";
            return;
        }

        IsLoading = true;

        try
        {
            var response = await _authService.LoginAsync(Email, Password);

            if (response == null)
            {
                ErrorMessage = _authService.LastLoginFailure == LoginFailure.EmailNotVerified
                    ? $"Seu e-mail ainda não foi verificado. Entre em {BrandInfo.Current.WebAdminHost} com este e-mail e senha e digite o código que enviaremos para você. Depois disso, o login aqui funciona normalmente."
                    : "Credenciais inválidas. Verifique seu email e senha.";
                IsLoading = false;
                return;
            }

            UserContextResponse? userContext;

            if (_sessionService.IsOffline)
            {
                // Fetch user context from local SQLite (no network call)
                var offlineUserContext = await _authService.GetOfflineUserContextAsync(response.Id);

                if (offlineUserContext == null)
                {
                    ErrorMessage = "Dados locais do usuário não encontrados. Conecte-se à internet e faça login online primeiro.";
                    IsLoading = false;
                    return;
                }

                userContext = offlineUserContext.Context;
                _sessionService.CurrentRole = offlineUserContext.Role;
            }
            else
            {
                // Start HTTP token refresh timer (only meaningful with live network)
                _apiClient.StartTokenRefreshTimer();

                // Fetch full user context from API (role, stores, etc.)
                userContext = await _authService.GetUserContextAsync();

                if (userContext == null)
                {
                    ErrorMessage = "Erro ao obter informações do usuário.";
                    IsLoading = false;
                    return;
                }

                // Online, the role comes from the access token. Offline, it comes from the stored
                // user context above. Either way CurrentRole is set before RunTerminalSetupAsync
                // checks it.
                _sessionService.CurrentRole = JwtHelper.ExtractHighestRole(response.AccessToken);
            }

            // Set user session - prefer userId from JWT (always the actual user), fallback to login response
            var userId = !_sessionService.IsOffline && !string.IsNullOrEmpty(response.AccessToken)
                ? JwtHelper.ExtractUserId(response.AccessToken)
                : response.Id;
            // ExtractUserId can yield Guid.Empty. The id from the login response then stands in,
            // so UserId is never left empty.
            if (userId == Guid.Empty)
            {
                userId = response.Id;
            }
            _sessionService.UserId = userId;
            _sessionService.ApplyUserContext(userContext);
            _sessionService.CashierName = $"{userContext.FirstName} {userContext.LastName}";

            // Validate store and terminal
            if (userContext.Stores == null || userContext.Stores.Count == 0)
            {
                ErrorMessage = "Usuário não possui loja associada.";
                IsLoading = false;
                return;
            }

            // Primeiro tenta carregar binding persistido do terminal.
            // Se existir, pula o primeiro-lançamento — identidade do terminal é estável.
            var binding = _terminalStorage.LoadTerminal();
            if (binding != null)
            {
                // Verifica se o login atual pertence à mesma loja do binding.
                var matchingStore = userContext.Stores.FirstOrDefault(s => s.Id == binding.StoreId);
                // A stored binding locks the terminal to one store. A user without access to that
                // store is logged out instead of being moved to another store.
                if (matchingStore == null)
                {
                    await _authService.LogoutAsync();
                    _sessionService.ClearSession();
                    ErrorMessage = $"Este terminal está vinculado à loja \"{binding.StoreName}\", e seu usuário não possui acesso a ela. Use uma conta com acesso a essa loja ou solicite ao administrador para reconfigurar o terminal.";
                    IsLoading = false;
                    return;
                }

                _sessionService.StoreId = matchingStore.Id;
                _sessionService.StoreName = matchingStore.Name;
                _sessionService.PosTerminalId = binding.TerminalId;

                // Valida no servidor se o terminal ainda existe/é válido.
                if (!_sessionService.IsOffline)
                {
                    var validation = await _posTerminalService.ValidateTerminalAsync(matchingStore.Id, binding.TerminalId);
                    if (!validation.ApiCallSucceeded)
                    {
                        // Servidor inacessível — confiar no binding local para permitir login offline.
                        // Não limpa dados. Apenas informa.
                        var retryAnswer = System.Windows.MessageBox.Show(
                            $"Não foi possível validar o terminal com o servidor.\n\n{validation.ErrorMessage}\n\nDeseja tentar novamente?",
                            "Erro de Comunicação",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);

                        // Any answer other than Yes keeps the local binding and carries on with
                        // login. Yes ends this attempt so the user can press login again.
                        if (retryAnswer != System.Windows.MessageBoxResult.Yes)
                        {
                            // Continua usando o binding local — segue para o próximo passo.
                        }
                        else
                        {
                            IsLoading = false;
                            return;
                        }
                    }
                    else if (!validation.IsTerminalValid)
                    {
                        // Terminal foi deletado ou desativado no servidor.
                        _terminalStorage.Clear();
                        _sessionService.PosTerminalId = null;

                        System.Windows.MessageBox.Show(
                            "O terminal registrado neste computador não é mais válido.\n\n" +
                            "Pode ter sido removido ou desativado no servidor.\n\n" +
                            "Por favor, configure um novo terminal.",
                            "Terminal Inválido",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);

                        // The stored binding was already cleared above, so a fresh setup is the
                        // only way forward. On failure, RunTerminalSetupAsync has already logged
                        // out and set the error message.
                        var setupSucceeded = await RunTerminalSetupAsync(userContext.Stores);
                        if (!setupSucceeded)
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                // Sem binding persistido — primeiro lançamento neste computador (legacy ou novo).
                if (_sessionService.IsOffline)
                {
                    await _authService.LogoutAsync();
                    _sessionService.ClearSession();
                    ErrorMessage = "Terminal não configurado. Conecte-se à internet para configurar este computador.";
                    IsLoading = false;
                    return;
                }

                var setupSucceeded = await RunTerminalSetupAsync(userContext.Stores);
                if (!setupSucceeded)
                {
                    return; // RunTerminalSetupAsync already logged out and set error message
                }
            }

            // Load printer settings (from server if terminal is configured, local storage otherwise)
            await LoadPrinterSettingsAsync();

            // Sync all unsynced local events BEFORE proceeding - critical for login flow
            // (e.g., CashierValidated event must be synced before validating CashRegister)
            // Returns recently closed CashRegister IDs to avoid resuming a just-closed register
            var recentlyClosedCrIds = await DrainPendingSyncEventsAsync();

            // Try to restore cash register state from local storage
            bool cashRegisterRestored = false;
            // Local storage is tried first. The backend lookup below only runs when nothing was
            // restored here.
            if (_cashRegisterStorage.HasCashRegisterId())
            {
                var storedCashRegisterId = _cashRegisterStorage.LoadCashRegisterId();
                if (storedCashRegisterId.HasValue)
                {
                    var isStillValid = await IsStoredCashRegisterStillValidAsync(storedCashRegisterId.Value);
                    if (isStillValid)
                    {
                        _sessionService.CashRegisterId = storedCashRegisterId;
                        // Ownership prefers the server summary. It is owned when the register's
                        // terminal equals this session's terminal. If the summary or the terminal
                        // id is missing, the flag saved on disk is used instead.
                        var crSummary = await _cashRegisterService.GetOpenCashRegisterSummaryAsync(_sessionService.StoreId!.Value, storedCashRegisterId.Value);
                        var isOwner = crSummary != null && _sessionService.PosTerminalId.HasValue
                            ? crSummary.PosTerminalId == _sessionService.PosTerminalId.Value
                            : _cashRegisterStorage.LoadIsOwner();
                        // The owner user id follows the same rule: summary first, then the stored
                        // value. The summary may be present while PosTerminalId is not, so owner
                        // id and ownership can come from different sources.
                        var ownerUserId = crSummary != null
                            ? crSummary.OwnerId
                            : _cashRegisterStorage.LoadOwnerUserId();
                        _sessionService.IsCashRegisterOwner = isOwner;
                        _sessionService.CashRegisterOwnerUserId = ownerUserId;
                        // The pair is written back so the stored flags match what the session now
                        // holds. An offline restore later will then read the latest values.
                        _cashRegisterStorage.SaveCashRegisterId(storedCashRegisterId.Value, isOwner, ownerUserId);
                        cashRegisterRestored = true;

                        // The [..8] slice shows only the first eight characters of the Guid's "D"
                        // form. For example, "3f2a9c1e-..." is shown as "3f2a9c1e...".
                        System.Windows.MessageBox.Show(
                            $"Retomando sessão de caixa anterior.\n\n" +
                            $"Caixa: {storedCashRegisterId.Value.ToString()[..8]}...",
                            "Sessão de Caixa Retomada",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    }
                    else
                    {
                        _cashRegisterStorage.Clear();

                        System.Windows.MessageBox.Show(
                            "O caixa registrado neste computador não está mais aberto.\n\n" +
                            "Pode ter sido fechado por outro usuário ou no servidor.\n\n" +
                            "Por favor, abra um novo caixa.",
                            "Caixa Inválido",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                }
            }

            // If not restored from local storage, try restoring from the open-by-store backend endpoint
            // Skip registers that were just closed by the user (pending sync)
            if (!cashRegisterRestored)
            {
                // Registers closed locally but not yet synced are passed in so they are skipped.
                var resumedFromBackend = await TryResumeCashRegisterFromBackendAsync(recentlyClosedCrIds);
                if (resumedFromBackend)
                {
                    cashRegisterRestored = true;
                }
            }

            // If still no cash register, show cash register dialog
            if (!cashRegisterRestored)
            {
                var openCashRegisterDialog = _serviceProvider.GetRequiredService<OpenCashRegisterDialog>();
                var cashRegisterResult = openCashRegisterDialog.ShowDialog();

                // Both false and null from ShowDialog count as a cancel and end in logout.
                if (cashRegisterResult != true)
                {
                    // User cancelled cash register selection, logout
                    await _authService.LogoutAsync();
                    _sessionService.ClearSession();
                    ErrorMessage = "Abertura de caixa cancelada.";
                    IsLoading = false;
                    return;
                }
            }

            // Show main window
            // Start periodic cash register sync
            if (Application.Current is App appInstance)
                appInstance.StartBackgroundSync();

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // The main window is set and shown before the login window closes, so the app always
            // has an open window.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();

            // Verificação de atualização em segundo plano, disparada logo após o MainWindow abrir.
            if (Application.Current is App appForUpdate)
                appForUpdate.CheckForUpdatesInBackgroundAsync(mainWindow);

            // Close login window
            Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w is LoginView)
                ?.Close();
        }
        catch (Exception ex)
        {
            // Any exception in the flow ends up here. The finally block below always clears
            // IsLoading.
            ErrorMessage = $"Erro ao conectar com o servidor: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<bool> RunTerminalSetupAsync(List<StoreInfoDto> availableStores)
    {
        // This relies on UserRole ordering. Any role ranked below Gerente cannot bind a terminal
        // and is logged out.
        if (_sessionService.CurrentRole < UserRole.Gerente)
        {
            await _authService.LogoutAsync();
            _sessionService.ClearSession();
            ErrorMessage = "Terminal não configurado. Solicite a um gerente para configurar este computador.";
            IsLoading = false;
            return false;
        }

        var setupDialog = _serviceProvider.GetRequiredService<FirstLaunchSetupDialog>();
        // The dialog's DataContext must be a FirstLaunchSetupViewModel. Any other type throws
        // InvalidCastException, which the catch in LoginAsync reports.
        var setupVm = (FirstLaunchSetupViewModel)setupDialog.DataContext;
        setupVm.SetAvailableStores(availableStores);

        var setupResult = setupDialog.ShowDialog();

        // Both false and null from ShowDialog count as a cancel.
        if (setupResult != true)
        {
            await _authService.LogoutAsync();
            _sessionService.ClearSession();
            ErrorMessage = "Configuração de terminal cancelada.";
            IsLoading = false;
            return false;
        }

        return true;
    }

    private async Task LoadPrinterSettingsAsync()
    {
        // Printer settings are keyed by store and terminal. Without both, session printer settings
        // stay as they are.
        if (!_sessionService.StoreId.HasValue || !_sessionService.PosTerminalId.HasValue)
            return;

        // Try backend first (source of truth for multi-terminal shared printer config)
        if (!_sessionService.IsOffline)
        {
            try
            {
                var terminal = await _posTerminalService.GetTerminalByIdAsync(
                    _sessionService.StoreId.Value, _sessionService.PosTerminalId.Value);

                // A backend connection type of "None" counts as not configured. In that case the
                // local settings below are used instead.
                if (terminal?.PrinterConfig != null && terminal.PrinterConfig.ConnectionType != "None")
                {
                    var backendSettings = new PrinterSettings
                    {
                        ConnectionType = terminal.PrinterConfig.ConnectionType,
                        ConnectionString = terminal.PrinterConfig.ConnectionString,
                        PaperWidth = terminal.PrinterConfig.PaperWidth,
                        KitchenTicketEnabled = terminal.PrinterConfig.KitchenTicketEnabled,
                        FiscalReceiptEnabled = terminal.PrinterConfig.FiscalReceiptEnabled
                    };

                    // Update session and local storage with backend config
                    _sessionService.PrinterSettings = backendSettings;
                    // Saving the backend config locally lets a later offline login pick it up.
                    _printerStorage.Save(backendSettings);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Backend errors only fall through to local storage. Login continues.
                System.Diagnostics.Debug.WriteLine($"[LoginViewModel] Failed to fetch printer config from backend: {ex.Message}");
            }
        }

        // Fallback: load from local storage (offline mode or backend unavailable)
        var localSettings = _printerStorage.Load();
        // Local settings are applied only when IsConfigured. Otherwise the session value is left
        // untouched.
        if (localSettings != null && localSettings.IsConfigured)
        {
            _sessionService.PrinterSettings = localSettings;
        }
    }

    /// <summary>
    /// Synchronises all unsynced local events BEFORE proceeding with login.
    /// This is critical because the login flow depends on validating local state against the backend.
    /// For example, CashierValidated must be synced before trying to restore a CashRegister.
    /// Returns the set of CashRegister IDs that were closed locally but not yet synced,
    /// so they can be excluded from backend restore attempts.
    /// </summary>
    private async Task<HashSet<Guid>> DrainPendingSyncEventsAsync()
    {
        // The returned set is empty when offline, when nothing is pending, or when reading fails
        // early.
        var recentlyClosedCrIds = new HashSet<Guid>();

        if (_sessionService.IsOffline)
        {
            return recentlyClosedCrIds;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var eventRepository = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();

            // Only this first batch of 100 is scanned. A CashRegisterClosed event beyond it is not
            // added to the excluded set.
            var unsyncedEvents = await eventRepository.GetUnsyncedEventsAsync(100);

            if (unsyncedEvents.Count == 0)
            {
                return recentlyClosedCrIds;
            }

            // Capture CashRegisterClosed AggregateIds before sync - these registers
            // may no longer be open on the backend and should not be resumed
            foreach (var evt in unsyncedEvents)
            {
                // AggregateIds that are not Guids are skipped rather than failing the scan.
                if (evt.EventType == "CashRegisterClosed" && Guid.TryParse(evt.AggregateId, out var closedCrId))
                {
                    recentlyClosedCrIds.Add(closedCrId);
                }
            }

            await _syncService.SyncEventsToBackendAsync(batchSize: 100);

            // Check remaining unsynced events
            var remaining = await eventRepository.GetUnsyncedEventsAsync(1);
            if (remaining.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    "Existem eventos offline que ainda não foram sincronizados com o servidor. " +
                    "A sincronização continuará em segundo plano. Se o problema persistir, contate o gerente.",
                    "Sincronização Pendente",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Failures here do not block login. Any closed ids gathered before the failure are
            // still returned.
            System.Diagnostics.Debug.WriteLine($"[LoginViewModel] Failed to drain sync events: {ex.Message}");
        }

        return recentlyClosedCrIds;
    }

    private async Task<bool> IsStoredCashRegisterStillValidAsync(Guid cashRegisterId)
    {
        // StoreId must already be set; the null-forgiving Value throws otherwise.
        var storeId = _sessionService.StoreId!.Value;

        // Ask the backend for the full sync state (both CR state and validation in one call).
        // Falls back to the legacy boolean-only validation if the backend response is missing.
        var state = await _cashRegisterService.GetCashRegisterSyncStateAsync(storeId, cashRegisterId);

        // A null sync state means the backend sent no state. The boolean-only check then decides
        // alone, without the unsent-open probe.
        if (state is null)
        {
            return await _cashRegisterService.ValidateLocalCashRegisterAsync(storeId, cashRegisterId);
        }

        // Check if there's an unsent local CashRegisterOpened event — means the cashier
        // opened this register locally but the event hasn't reached the backend yet.
        bool hasUnsentOpen = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var eventRepo = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();
            hasUnsentOpen = await eventRepo.HasUnsentCashRegisterOpenAsync(cashRegisterId.ToString());
        }
        catch { /* Swallow — do not block restore on event query failure */ }

        var decision = StoredRegisterRestore.Decide(state.State, hasUnsentOpen);

        // Any decision other than Keep makes the caller clear stored cash register data.
        return decision == StoredRegisterDecision.Keep;
    }

    /// <summary>
    /// Queries the cloud for open CashRegisters at the current store and restores
    /// session state if a register is found for this specific POS terminal.
    /// </summary>
    private async Task<bool> TryResumeCashRegisterFromBackendAsync(HashSet<Guid> excludedCrIds)
    {
        if (_sessionService.IsOffline)
        {
            return false;
        }

        if (!_sessionService.StoreId.HasValue || !_sessionService.PosTerminalId.HasValue)
        {
            return false;
        }

        try
        {
            var openCashRegisters = await _cashRegisterService
                .GetOpenCashRegistersByStoreAsync(_sessionService.StoreId.Value);

            // An empty or null list means no resume, and the open-register dialog follows.
            if (openCashRegisters == null || openCashRegisters.Count == 0)
            {
                return false;
            }

            // Find a register on THIS terminal that wasn't just closed locally
            var matchingRegister = openCashRegisters.FirstOrDefault(cr =>
                cr.PosTerminalId == _sessionService.PosTerminalId.Value
                && !excludedCrIds.Contains(cr.Id));

            if (matchingRegister == null)
            {
                if (excludedCrIds.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[LoginViewModel] Skipping {excludedCrIds.Count} just-closed CashRegister(s) during resume");
                }
                return false;
            }

            _sessionService.CashRegisterId = matchingRegister.Id;
            // This is always true here, because the filter above already matched PosTerminalId.
            _sessionService.IsCashRegisterOwner = matchingRegister.PosTerminalId == _sessionService.PosTerminalId.Value;
            _sessionService.CashRegisterOwnerUserId = matchingRegister.OwnerId;
            // The resumed register is persisted so the next login can restore it from local
            // storage first.
            _cashRegisterStorage.SaveCashRegisterId(
                matchingRegister.Id,
                _sessionService.IsCashRegisterOwner,
                matchingRegister.OwnerId);

            System.Windows.MessageBox.Show(
                "Encontramos um caixa ainda aberto no servidor para este terminal. A sessão foi retomada automaticamente.",
                "Caixa Retomado do Servidor",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            return true;
        }
        catch (Exception ex)
        {
            // Backend errors return false, so the user is offered the open-register dialog
            // instead.
            System.Diagnostics.Debug.WriteLine($"[LoginViewModel] Failed to restore cash register from backend: {ex.Message}");
        }

        return false;
    }
}
