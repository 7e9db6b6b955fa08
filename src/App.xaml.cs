using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Features.Admin;
using Brilalin.LordaZo.Features.Auth;
using Brilalin.LordaZo.Features.CashRegister;
using Brilalin.LordaZo.Features.History;
using Brilalin.LordaZo.Features.POS;
using Brilalin.LordaZo.Features.Recipes;
using Brilalin.LordaZo.Features.Delivery;
using Brilalin.LordaZo.Features.TableOrdering;
using Brilalin.LordaZo.Features.Kitchen;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Features.Setup;


using Brilalin.LordaZo.Infrastructure;
using Brilalin.LordaZo.Infrastructure.BackgroundServices;
using System.Net.Http;

namespace Brilalin.LordaZo;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _serviceProvider;
    private SyncBackgroundService? _syncBackgroundService;
    private CancellationTokenSource? _syncCancellationTokenSource;

    /// <summary>
    /// Configura o container de injeção de dependência.
    /// </summary>
    private void ConfigureServices()
    {
        var services = new ServiceCollection();

        // Obtém caminho do banco de dados
        string dbPath = PosLocalDbContext.GetDatabasePath();

        // Database Context - Register as both Scoped DbContext and Singleton Factory
        services.AddDbContextFactory<PosLocalDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        
        // Each scope gets its own context from the singleton factory, so scoped repositories never
        // share a context across scopes.
        services.AddScoped<PosLocalDbContext>(sp =>
            sp.GetRequiredService<IDbContextFactory<PosLocalDbContext>>().CreateDbContext());

        // Repositories
        services.AddScoped<ILocalEventRepository, LocalEventRepository>();
        services.AddScoped<IProductCacheRepository, ProductCacheRepository>();
        services.AddScoped<IPaymentMethodCacheRepository, PaymentMethodCacheRepository>();
        services.AddScoped<IFiscalDocumentCacheRepository, FiscalDocumentCacheRepository>();

        // Storage
        services.AddSingleton<TokenStorage>();
        services.AddSingleton<PosTerminalStorage>();
        services.AddSingleton<PrinterSettingsStorage>();
        services.AddSingleton<ImagePreferencesStorage>();
        services.AddSingleton<SalesFlowPreferencesStorage>();
        services.AddSingleton<ScannerPreferencesStorage>();
        services.AddSingleton<PrinterCharsetStorage>();
        services.AddSingleton<CashRegisterStorage>();
        services.AddSingleton<CashFloatStorage>();
        services.AddSingleton<TabStateStorage>();

        // HTTP Client
        services.AddHttpClient<ApiClient>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(10); // Generous timeout for long-running requests.
        });

        // This singleton registration comes after AddHttpClient<ApiClient>, and for a single
        // resolve the last registration wins, so ApiClient is resolved from here. It is built on
        // the named client "ApiClient", which uses the 10-minute timeout set above.
        services.AddSingleton<ApiClient>(sp =>
        {
            var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("ApiClient");
            var tokenStorage = sp.GetRequiredService<TokenStorage>();
            return new ApiClient(httpClient, tokenStorage);
        });

        // Messenger (for MVVM communication) - using shared instance to ensure all ViewModels use the same messenger
        services.AddSingleton<CommunityToolkit.Mvvm.Messaging.IMessenger>(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default);

        // Services
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<IPermissionService, PermissionService>();
        // Offline credential verification, used by the offline-login fallback.
        services.AddSingleton<IOfflineCredentialVerifier, OfflineCredentialVerifier>();
        // Orchestrates the offline-login fallback for LoginViewModel.
        services.AddSingleton<IOfflineAuthService, OfflineAuthService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IProductService, ProductService>();
        services.AddSingleton<IEventPublisher, EventPublisher>();
        services.AddSingleton<IOrderService, OrderService>();
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<IPosTerminalService, PosTerminalService>();
        services.AddSingleton<ICashRegisterService, CashRegisterService>();
        services.AddSingleton<ICashMovementService, CashMovementService>();
        services.AddSingleton<IImageCacheService, ImageCacheService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IImageDerivativeGenerator, Core.Services.Imaging.WicImageDerivativeGenerator>();
        services.AddSingleton<Core.Services.Imaging.ImageCacheMigrationService>();
        // In-memory ImageSource cache, also exposed as IImageMemoryCache so both
        // registrations share the same instance.
        services.AddSingleton<Brilalin.LordaZo.Shared.Imaging.ImageSourceCache>();
        // A factory that returns the concrete singleton; a plain AddSingleton<IImageMemoryCache,
        // ImageSourceCache> would build a second instance.
        services.AddSingleton<Brilalin.LordaZo.Core.Services.Interfaces.IImageMemoryCache>(sp =>
            sp.GetRequiredService<Brilalin.LordaZo.Shared.Imaging.ImageSourceCache>());
        services.AddSingleton<IRecipeBookService, RecipeBookService>();
        services.AddSingleton<IDeliveryService, DeliveryService>();
        services.AddSingleton<IStoreCreditService, StoreCreditService>();
        services.AddSingleton<IDeliverySaleIntakeService, DeliverySaleIntakeService>();
        services.AddSingleton<ITableOrderingService, TableOrderingService>();
        services.AddSingleton<ITableOrderIntakeService, TableOrderIntakeService>();
        services.AddSingleton<IKitchenDisplayService, KitchenDisplayService>();
        services.AddSingleton<IPrintService, PrintService>();

        // Background Services
        services.AddSingleton<SyncBackgroundService>();

        // ViewModels
        services.AddTransient<LoginViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<SalesViewModel>();
        services.AddTransient<PaymentViewModel>();
        services.AddTransient<FirstLaunchSetupViewModel>();
        services.AddTransient<OpenCashRegisterViewModel>();
        services.AddTransient<CloseCashRegisterViewModel>();
        services.AddTransient<SalesHistoryViewModel>();
        services.AddTransient<DeliverySalesHistoryViewModel>();
        services.AddTransient<AdminPanelViewModel>();
        services.AddTransient<LeaderAreaViewModel>();
        services.AddTransient<RecipeBookViewModel>();
        // These view models are singletons, so their state stays the same across every window that
        // resolves them, unlike the transient ones above.
        services.AddSingleton<DeliveryQueueViewModel>();
        services.AddSingleton<TableTabsViewModel>();
        services.AddSingleton<KitchenDisplayViewModel>();

        // Views
        services.AddTransient<LoginView>();
        services.AddTransient<MainWindow>();
        services.AddTransient<FirstLaunchSetupDialog>();
        services.AddTransient<OpenCashRegisterDialog>();
        services.AddTransient<CloseCashRegisterDialog>();
        services.AddTransient<AdminPanelDialog>();

        _serviceProvider = services.BuildServiceProvider();
    }

    /// <summary>
    /// Globally disables the keyboard focus rectangle (the dotted outline
    /// drawn around focused controls) on every FrameworkElement once it loads.
    /// </summary>
    private static void DisableFocusVisuals()
    {
        // A class handler runs for every FrameworkElement in the app, including elements created
        // later.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is FrameworkElement fe)
                {
                    fe.FocusVisualStyle = null;
                }
            }));
    }

    /// <summary>
    /// Inicializa serviços, preferências e banco local, restaura a sessão salva
    /// e abre a janela principal ou a tela de login.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        Velopack.VelopackApp.Build().Run();
        base.OnStartup(e);

        DisableFocusVisuals();
        ConfigureServices();

        // Inject the ImageSourceCache into the cross-assembly AsyncImage.
        Brilalin.LordaZo.Shared.Imaging.AsyncImage.Cache =
            _serviceProvider!.GetRequiredService<Brilalin.LordaZo.Shared.Imaging.ImageSourceCache>();

        // Load persisted terminal preferences (image settings, sales flow, scanner) BEFORE login
        // so that user session has the correct configuration from the first render.
        LoadTerminalPreferences();

        // Run database migrations before any service tries to use the database.
        RunDatabaseMigrations();

        // Kick off the one-time image cache compaction in the background.
        // The app stays fully usable while it runs.
        StartImageCacheMigration();

        var tokenStorage = _serviceProvider!.GetRequiredService<TokenStorage>();
        var apiClient = _serviceProvider.GetRequiredService<ApiClient>();

        // Subscribe to authentication failures
        apiClient.AuthenticationFailed += OnAuthenticationFailed;

        // Try to restore session
        var (accessToken, refreshToken, expiration) = tokenStorage.LoadTokens();

        // Both tokens must be present to try a restore; an access token alone still goes to the
        // login screen.
        if (!string.IsNullOrWhiteSpace(accessToken) && !string.IsNullOrWhiteSpace(refreshToken))
        {
            // Session found, validate and restore
            apiClient.SetAuthToken(accessToken);
            // The refresh timer starts before the restore calls, so the token can be renewed while
            // they run; the caller stops it again if the restore fails.
            apiClient.StartTokenRefreshTimer();

            // OnStartup is async void, so an exception that escapes here cannot be caught by a
            // caller; RestoreSessionAsync catches everything and returns false instead.
            var restored = await RestoreSessionAsync();
            if (restored)
            {
                // Session restored successfully, start background services
                StartBackgroundSync();

                // Start UI
                var mainWindow = _serviceProvider!.GetRequiredService<MainWindow>();
                MainWindow = mainWindow;
                mainWindow.Show();

                // Check for updates in the background without blocking startup.
                _ = CheckForUpdatesInBackgroundAsync(mainWindow);
            }
            else
            {
                // Session restore failed
                apiClient.StopTokenRefreshTimer();

                var loginWindow = _serviceProvider.GetRequiredService<LoginView>();
                loginWindow.Show();
            }
        }
        else
        {
            // No session, show login
            var loginWindow = _serviceProvider.GetRequiredService<LoginView>();
            loginWindow.Show();
        }
    }

    /// <summary>
    /// Verifica atualizacoes em segundo plano sem bloquear o carregamento do POS.
    /// </summary>
    public async Task CheckForUpdatesInBackgroundAsync(MainWindow mainWindow)
    {
        try
        {
            if (mainWindow.DataContext is MainViewModel mainViewModel)
            {
                await mainViewModel.RunStartupAutoUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            // Silenciosamente ignora erros de atualização para não interromper uso de POS
            System.Diagnostics.Debug.WriteLine($"Background update check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads persisted terminal preferences into SessionService.
    /// </summary>
    private void LoadTerminalPreferences()
    {
        try
        {
            var sessionService = _serviceProvider!.GetRequiredService<ISessionService>();

            var imageStorage = _serviceProvider.GetRequiredService<ImagePreferencesStorage>();
            sessionService.ImagePreferences = imageStorage.LoadOrDefault();

            var salesFlowStorage = _serviceProvider.GetRequiredService<SalesFlowPreferencesStorage>();
            sessionService.SalesFlowPreferences = salesFlowStorage.LoadOrDefault();

            var scannerStorage = _serviceProvider.GetRequiredService<ScannerPreferencesStorage>();
            sessionService.ScannerPreferences = scannerStorage.LoadOrDefault();

            // Caso operador tenha escolhido um charset na tela de configurações da
            // impressora, ele precisa estar disponível já no primeiro print.
            var printerCharsetStorage = _serviceProvider.GetRequiredService<PrinterCharsetStorage>();
            sessionService.PrinterCharset = printerCharsetStorage.LoadOrDefault();
        }
        catch (Exception ex)
        {
            // Falha em carregar prefs não deve impedir o app de abrir — defaults aplicam.
            System.Diagnostics.Debug.WriteLine($"[App] LoadTerminalPreferences failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts the one-time background migration that compacts the cached
    /// product images. Skipped when no migration is pending.
    /// </summary>
    private void StartImageCacheMigration()
    {
        try
        {
            var migration = _serviceProvider!.GetRequiredService<Core.Services.Imaging.ImageCacheMigrationService>();
            // Returns early when nothing is pending, so no thread is started on a normal start.
            if (!migration.IsMigrationPending()) return;

            // The migration runs on a dedicated low-priority STA background thread.
            var migrationThread = new Thread(() =>
            {
                try
                {
                    // Blocking on the async call is acceptable here because this is a dedicated
                    // thread with no dispatcher; the startup thread is never blocked.
                    var result = migration
                        .MigrateAsync()
                        .GetAwaiter()
                        .GetResult();
                    // Only logs when something was converted. Example: 5,242,880 reclaimed bytes
                    // is logged as 5 MB, since the integer division truncates.
                    if (result.Converted > 0)
                    {
                        StartupLog.Write(
                            $"Image cache migrated: {result.Converted} convertidas, {result.Skipped} puladas, " +
                            $"{result.Failed} falhas, {result.BytesReclaimed / 1024 / 1024} MB liberados.");
                    }
                }
                catch (Exception)
                {
                    // Best-effort background task.
                }
            })
            {
                // A background thread does not keep the process alive when the app exits
                // mid-migration.
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
                Name = "ImageCacheMigration"
            };
            // The apartment state must be set before Start; setting it afterwards throws.
            migrationThread.SetApartmentState(ApartmentState.STA);
            migrationThread.Start();
        }
        catch (Exception ex)
        {
            // Migration is a best-effort background task — never block startup on it.
            System.Diagnostics.Debug.WriteLine($"[App] Image cache migration start failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs pending EF Core migrations on the local SQLite database.
    /// Must run BEFORE any service tries to read/write to the database.
    /// </summary>
    private void RunDatabaseMigrations()
    {
        try
        {
            using var scope = _serviceProvider!.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PosLocalDbContext>();
            context.Database.Migrate();
        }
        catch (Exception ex)
        {
            // The Smart App Control state is read only on failure, to choose which message the
            // operator sees.
            var state = SmartAppControl.GetState();
            StartupLog.Write($"Database migration FAILED (Smart App Control: {state}){Environment.NewLine}{ex}");

            string message;
            if (state == SmartAppControlState.Enforced)
            {
                message =
                    SmartAppControl.OperatorGuidance +
                    "\n\nEnquanto isso, o app continua abrindo, mas a operação offline NÃO vai funcionar." +
                    "\n\nDetalhe técnico: " + ex.Message;
            }
            else
            {
                message = $"Failed to initialize local database: {ex.Message}\n\n" +
                          $"The application will continue, but offline functionality may not work.\n\n" +
                          $"Detalhes completos em: %LocalAppData%\\{AppPaths.DataFolderName}\\startup.log";
            }

            // Startup continues after this warning; the app opens without a working local
            // database.
            MessageBox.Show(message, "Database Initialization Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Restaura a sessão do usuário e recarrega o contexto de autenticação.
    /// </summary>
    private async Task<bool> RestoreSessionAsync()
    {
        try
        {
            var authService = _serviceProvider!.GetRequiredService<IAuthService>();
            var sessionService = _serviceProvider!.GetRequiredService<ISessionService>();
            var cashRegisterStorage = _serviceProvider!.GetRequiredService<CashRegisterStorage>();
            var terminalStorage = _serviceProvider!.GetRequiredService<PosTerminalStorage>();

            // IMPORTANT: Load the terminal binding BEFORE calling the API so we can
            // filter the user's stores to only the store attached to this terminal.
            var terminalBinding = terminalStorage.LoadTerminal();
            // Without a terminal binding the saved tokens are not enough; the caller falls back to
            // the login screen.
            if (terminalBinding is null)
            {
                // Não há terminal vinculado, sessão inválida
                return false;
            }

            // A null result means the token was rejected; the caller then stops the refresh timer
            // and shows login.
            var userContext = await authService.GetUserContextAsync();

            if (userContext == null)
            {
                // Token expirado ou inválido, usuário precisa fazer login novamente
                MessageBox.Show(
                    "Sua sessão expirou. Por favor, faça login novamente.",
                    "Sessão Expirada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Restaura dados da sessão
            if (userContext.Stores == null || userContext.Stores.Count == 0)
            {
                MessageBox.Show(
                    "Usuário não possui loja associada. Por favor, faça login novamente.",
                    "Sem Loja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Filter user stores by the stored terminal's store to handle multi-store users correctly
            var matchingStore = userContext.Stores.FirstOrDefault(s => s.Id == terminalBinding.StoreId);
            if (matchingStore is null)
            {
                // User doesn't have access to the terminal's store anymore
                MessageBox.Show(
                    $"O usuário salvo não tem acesso à loja deste terminal ({terminalBinding.StoreName}).\n\n" +
                    "Por favor, faça login com um usuário que tenha acesso a esta loja.",
                    "Acesso Negado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            var (accessToken, _, _) = _serviceProvider.GetRequiredService<TokenStorage>().LoadTokens();
            // The JWT user id wins over the id in the user context; the context id is used only
            // when there is no saved token or the token yields Guid.Empty.
            var jwtUserId = string.IsNullOrEmpty(accessToken) ? Guid.Empty : JwtHelper.ExtractUserId(accessToken);
            sessionService.UserId = jwtUserId != Guid.Empty ? jwtUserId : userContext.Id;
            sessionService.ApplyUserContext(userContext);
            sessionService.CashierName = $"{userContext.FirstName} {userContext.LastName}";

            // Determina a role a partir do JWT salvo.
            if (!string.IsNullOrEmpty(accessToken))
            {
                sessionService.CurrentRole = JwtHelper.ExtractHighestRole(accessToken);
            }

            sessionService.StoreId = matchingStore.Id;
            sessionService.StoreName = matchingStore.Name;

            // Restore PosTerminalId from the terminal binding (already loaded above)
            sessionService.PosTerminalId = terminalBinding.TerminalId;

            // Load printer config: API first, fallback to local file
            var printerStorage = _serviceProvider.GetRequiredService<PrinterSettingsStorage>();
            try
            {
                var terminalService = _serviceProvider.GetRequiredService<IPosTerminalService>();
                var terminal = await terminalService.GetTerminalByIdAsync(matchingStore.Id, terminalBinding.TerminalId);

                // A printer config whose connection type is "None" is handled like a missing
                // config, so the locally saved settings are used instead of being overwritten.
                if (terminal?.PrinterConfig != null &&
                    terminal.PrinterConfig.ConnectionType != "None")
                {
                    var printerSettings = new Brilalin.LordaZo.Core.Models.Printing.PrinterSettings
                    {
                        ConnectionType = terminal.PrinterConfig.ConnectionType,
                        ConnectionString = terminal.PrinterConfig.ConnectionString,
                        PaperWidth = terminal.PrinterConfig.PaperWidth,
                        KitchenTicketEnabled = terminal.PrinterConfig.KitchenTicketEnabled,
                        FiscalReceiptEnabled = terminal.PrinterConfig.FiscalReceiptEnabled
                    };
                    sessionService.PrinterSettings = printerSettings;
                    // Saving the API config locally keeps a copy for later starts when the API
                    // call fails.
                    printerStorage.Save(printerSettings);
                }
                else
                {
                    // Fallback to saved local config
                    var savedPrinter = printerStorage.Load();
                    if (savedPrinter != null && savedPrinter.IsConfigured)
                        sessionService.PrinterSettings = savedPrinter;
                }
            }
            catch
            {
                // Any error from the terminal lookup, offline included, falls back to the local
                // printer file; the session has no printer settings only when that file is missing
                // or not configured.
                var savedPrinter = printerStorage.Load();
                if (savedPrinter != null && savedPrinter.IsConfigured)
                    sessionService.PrinterSettings = savedPrinter;
            }

            // Restaura o caixa salvo localmente.
            // Se o caixa salvo já foi liberado, descarta o mapeamento local.
            if (cashRegisterStorage.HasCashRegisterId())
            {
                var savedCashRegisterId = cashRegisterStorage.LoadCashRegisterId();
                // A saved register is dropped only when the server reports a state and the
                // decision says Release; any failure or a null state keeps the local mapping, so
                // an offline start still restores the register.
                if (savedCashRegisterId.HasValue && await IsStoredCashRegisterReleasedAsync(matchingStore.Id, savedCashRegisterId.Value))
                {
                    cashRegisterStorage.Clear();
                }
                else
                {
                    sessionService.CashRegisterId = savedCashRegisterId;

                    // Recupera o terminal dono do caixa via summary.
                    var cashRegisterService = _serviceProvider.GetRequiredService<ICashRegisterService>();
                    var summary = await cashRegisterService.GetOpenCashRegisterSummaryAsync(matchingStore.Id, savedCashRegisterId.Value);
                    // Ownership comes from the server summary when it exists (the register belongs
                    // to this terminal if its PosTerminalId matches the bound terminal), otherwise
                    // from the locally saved flag.
                    sessionService.IsCashRegisterOwner = summary is not null
                        ? summary.PosTerminalId == terminalBinding.TerminalId
                        : cashRegisterStorage.LoadIsOwner();
                    sessionService.CashRegisterOwnerUserId = summary is not null
                        ? summary.OwnerId
                        : cashRegisterStorage.LoadOwnerUserId();
                    // Re-saving writes back the values just resolved, so the local file follows
                    // the server whenever a summary was returned.
                    cashRegisterStorage.SaveCashRegisterId(
                        savedCashRegisterId.Value,
                        sessionService.IsCashRegisterOwner,
                        sessionService.CashRegisterOwnerUserId);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Erro ao restaurar sessão, limpa e retorna false
            MessageBox.Show(
                $"Erro ao restaurar sessão: {ex.Message}\n\nPor favor, faça login novamente.",
                "Erro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Consulta o estado de sincronização do caixa salvo para decidir se o
    /// mapeamento local deve ser liberado.
    /// </summary>
    /// <returns><c>true</c> se o mapeamento salvo já não deve ser restaurado.</returns>
    private async Task<bool> IsStoredCashRegisterReleasedAsync(Guid storeId, Guid cashRegisterId)
    {
        try
        {
            var cashRegisterService = _serviceProvider!.GetRequiredService<ICashRegisterService>();
            var state = await cashRegisterService.GetCashRegisterSyncStateAsync(storeId, cashRegisterId);
            // With no state from the server the register is kept, the same as when the call
            // throws.
            if (state is null) return false;

            // Checks the local event store for an open of this register still waiting to be sent.
            using var scope = _serviceProvider!.CreateScope();
            var eventRepository = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();
            var hasUnsentOpen = await eventRepository.HasUnsentCashRegisterOpenAsync(cashRegisterId.ToString());
            // The unsent-open check comes from the local event store, so an open that has not
            // reached the server yet counts in the decision even though the server cannot know
            // about it.
            return StoredRegisterRestore.Decide(state.State, hasUnsentOpen) == StoredRegisterDecision.Release;
        }
        catch
        {
            // Offline ou serviço indisponível: preserva o caixa salvo.
        }

        return false;
    }

    /// <summary>
    /// Inicia o serviço de sincronização em background.
    /// </summary>
    public void StartBackgroundSync()
    {
        // Calling this twice has no effect while sync is running; StopBackgroundSync clears both
        // fields so it can start again.
        if (_syncBackgroundService != null && _syncCancellationTokenSource != null)
        return; // Already running

        try
        {
            _syncBackgroundService = _serviceProvider!.GetRequiredService<SyncBackgroundService>();
            _syncCancellationTokenSource = new CancellationTokenSource();

            // Not awaited, so a long-running StartAsync does not block the caller.
            _ = _syncBackgroundService.StartAsync(_syncCancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            // Erro silencioso em background
            System.Diagnostics.Debug.WriteLine($"Error starting background sync: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles authentication failures (401) from API calls.
    /// </summary>
    private void OnAuthenticationFailed(object? sender, EventArgs e)
    {
        // The event may be raised on a worker thread, so all window and session work is marshalled
        // to the UI dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Stop background services
                StopBackgroundSync();

                // Clear session
                var sessionService = _serviceProvider?.GetRequiredService<ISessionService>();
                sessionService?.ClearSession();

                // Show login window
                MessageBox.Show(
                    "Sua sessão expirou. Por favor, faça login novamente.",
                    "Sessão Expirada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Navigate to login
                var loginWindow = _serviceProvider!.GetRequiredService<LoginView>();
                // MainWindow is switched before the old windows close, so closing the previous
                // main window does not end the app under the default shutdown mode.
                MainWindow = loginWindow;
                loginWindow.Show();

                // Close all other windows except the new login window
                foreach (var window in Windows.OfType<Window>().Where(w => w != loginWindow).ToList())
                {
                    window.Close();
                }
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Para o serviço de sincronização em background.
    /// </summary>
    public void StopBackgroundSync()
    {
        if (_syncBackgroundService != null && _syncCancellationTokenSource != null)
        {
            try
            {
                // Cancelling first signals the sync loop to stop; Cancel can throw if the source
                // was already disposed, and that is ignored.
                _syncCancellationTokenSource.Cancel();
            }
            catch { }

            // StopAsync is not awaited, so this returns before the service has finished stopping.
            _syncBackgroundService.StopAsync(CancellationToken.None);
            _syncCancellationTokenSource.Dispose();
            _syncCancellationTokenSource = null;
            _syncBackgroundService = null;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Only the token is cancelled on exit; the provider disposal below then releases the
            // singletons.
            _syncCancellationTokenSource?.Cancel();
        }
        catch { }
        _syncCancellationTokenSource?.Dispose();
        _syncCancellationTokenSource = null;
        _syncBackgroundService = null;
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }
}
