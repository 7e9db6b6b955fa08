/*
 * Runs the point-of-sale main screen: product picks and typed or scanned barcodes pass through
 * variant pickers, product wizards and a combo flow into the active tab's cart, which then goes to
 * a PaymentViewModel. The terminal's link to a cash register is read from session state. Remote
 * close or detach messages, local close, detach and logout all end in one release routine that
 * keeps open tabs for the next register. Full-screen views are boolean flags, and opening one
 * first closes the others. A one-second timer drives the clock and connectivity probes, and
 * separate methods run auto-update and IsSyncing-guarded syncs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Messages;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Preferences;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Infrastructure;
using Brilalin.LordaZo.Shared.Helpers;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class MainViewModel : ObservableObject,
        CommunityToolkit.Mvvm.Messaging.IRecipient<CashRegisterClosedRemotelyMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<TerminalDetachedRemotelyMessage>
    {
        private readonly IAuthService _authService;
        private readonly IProductService _productService;
        private readonly ISyncService _syncService;
        private readonly ISessionService _sessionService;
        private readonly IOrderService _orderService;
        private readonly ICashRegisterService _cashRegisterService;
        /// <summary>
        /// Resolves dialogs, scoped repositories and the optional store-credit, kitchen and update
        /// services when they are needed, not in the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Stored register link; ReleaseEndedCashRegister clears it together with the session's
        /// register fields when the link ends.
        /// </summary>
        private readonly CashRegisterStorage _cashRegisterStorage;
        private readonly IProductCacheRepository _productCacheRepository;
        private readonly IPaymentMethodCacheRepository _paymentMethodCacheRepository;
        private readonly IPrintService _printService;
        private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;
        private readonly IPermissionService _permissionService;
        /// <summary>
        /// Each flag is set on the first remote close or detach for the current register, so
        /// duplicate messages show one dialog. OpenNewCashRegister resets both once a new register
        /// is open.
        /// </summary>
        private bool _remoteCloseNotificationShown;
        private bool _remoteDetachNotificationShown;
        /// <summary>
        /// Optional; when null, restoring, debounced saving and immediate saving of tabs are all
        /// skipped.
        /// </summary>
        private readonly TabStateStorage? _tabStateStorage;
        /// <summary>
        /// Token of the pending debounced save. Each new schedule, and each immediate save, cancels
        /// it so only the latest snapshot is written.
        /// </summary>
        private CancellationTokenSource? _tabSaveDebounce;

        public SalesViewModel SalesViewModel { get; }
        public TabManagerViewModel TabManager { get; }

        /// <summary>
        /// Computed from the active tab, so the ActiveTabChanged handler in the constructor raises
        /// its change notification by hand.
        /// </summary>
        public CartViewModel CartViewModel => TabManager.ActiveCart;

        /// <summary>
        /// Status text for the register strip; LoadCashRegisterInfo sets it from session data and
        /// ReleaseEndedCashRegister sets the ended-state text.
        /// </summary>
        [ObservableProperty]
        private string _cashRegisterInfo = "Caixa não aberto";

        /// <summary>
        /// Also notifies CanRecordCashMovement, which is computed from this flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanRecordCashMovement))]
        private bool _hasCashRegisterOpen;

        /// <summary>
        /// Defaults to owner, so a terminal without a register is treated as owner;
        /// ReleaseEndedCashRegister restores this value too.
        /// </summary>
        [ObservableProperty]
        private bool _isCashRegisterOwner = true;

        /// <summary>
        /// The four exit flags here are recomputed together by RefreshCashRegisterExitOptions.
        /// Their starting values last only until the constructor's LoadCashRegisterInfo runs.
        /// </summary>
        [ObservableProperty]
        private bool _canCloseCashRegister = true;

        [ObservableProperty]
        private bool _canDetachCashRegister;

        [ObservableProperty]
        private bool _canCloseWithLeaderPin;

        [ObservableProperty]
        private bool _canOpenCashRegister;

        [ObservableProperty]
        private string _storeName = string.Empty;

        /// <summary>
        /// Shows the formatted last-sync checkpoint, or the never-synced text when the store has no
        /// checkpoint.
        /// </summary>
        [ObservableProperty]
        private string _lastSyncDisplay = "Nunca";

        /// <summary>
        /// Initial clock value; the one-second timer in StartTimeUpdater keeps it current.
        /// </summary>
        [ObservableProperty]
        private string _currentTime = DateTime.Now.ToString("HH:mm");

        /// <summary>
        /// Progress panel shared by manual, initial and hard sync. Each of them shows it, feeds it
        /// through a Progress callback and hides it on every exit path.
        /// </summary>
        public SyncProgressViewModel SyncProgress { get; } = new SyncProgressViewModel();

        /// <summary>
        /// Guards against overlapping syncs: each sync method returns at once while it is set, and
        /// clears it in finally.
        /// </summary>
        [ObservableProperty]
        private bool _isSyncing;

        /// <summary>
        /// Each full-screen flag also notifies IsPosViewVisible. A new flag must be added to that
        /// expression and to CloseAllFullScreenViews as well.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isPaymentViewVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isSalesHistoryVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isEventLogVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isPrinterSetupVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isLeaderAreaVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isRecipeBookVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isDeliveryQueueVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isMenuAvailabilityVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isTableTabsVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isKitchenDisplayVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPosViewVisible))]
        private bool _isDeliverySalesHistoryVisible;

        /// <summary>
        /// Resolved fresh each time the delivery history opens, and set back to null on the way
        /// back.
        /// </summary>
        [ObservableProperty]
        private Brilalin.LordaZo.Features.History.DeliverySalesHistoryViewModel? _deliverySalesHistoryViewModel;

        /// <summary>
        /// Evaluated on every read, but change notification only comes through HasCashRegisterOpen.
        /// </summary>
        public bool CanRecordCashMovement => HasCashRegisterOpen && _permissionService.HasAccess(PermissionFeature.CashRegisterOwnOperate);

        /// <summary>
        /// True only when every full-screen view, payment included, is closed. The scanner watcher
        /// and the reference-data reload use it to act only on the sales screen.
        /// </summary>
        public bool IsPosViewVisible => !IsPaymentViewVisible && !IsSalesHistoryVisible && !IsEventLogVisible && !IsPrinterSetupVisible && !IsLeaderAreaVisible && !IsRecipeBookVisible && !IsDeliveryQueueVisible && !IsMenuAvailabilityVisible && !IsDeliverySalesHistoryVisible && !IsTableTabsVisible && !IsKitchenDisplayVisible;

        /// <summary>
        /// Read through the session on every access. NavigateBackFromLeaderArea raises its
        /// notification because that area can change the preference.
        /// </summary>
        public bool UseLegacySalesFlow => _sessionService.SalesFlowPreferences.UseLegacyFlow;

        /// <summary>
        /// Created per checkout in HandleProceedToPayment and set back to null on completion or
        /// abandonment.
        /// </summary>
        [ObservableProperty]
        private PaymentViewModel? _paymentViewModel;

        /// <summary>
        /// Lives inside _salesHistoryScope; both are replaced on each visit and released together
        /// on leaving.
        /// </summary>
        [ObservableProperty]
        private Brilalin.LordaZo.Features.History.SalesHistoryViewModel? _salesHistoryViewModel;

        /// <summary>
        /// Lives inside _eventLogScope; the scope is disposed when the view closes or is reopened.
        /// </summary>
        [ObservableProperty]
        private Brilalin.LordaZo.Features.History.EventLogViewModel? _eventLogViewModel;

        [ObservableProperty]
        private Brilalin.LordaZo.Features.Settings.PrinterSetupViewModel? _printerSetupViewModel;

        [ObservableProperty]
        private Brilalin.LordaZo.Features.Admin.LeaderAreaViewModel? _leaderAreaViewModel;

        [ObservableProperty]
        private Brilalin.LordaZo.Features.Recipes.RecipeBookViewModel? _recipeBookViewModel;

        [ObservableProperty]
        private Brilalin.LordaZo.Features.Delivery.DeliveryQueueViewModel? _deliveryQueueViewModel;

        /// <summary>
        /// Set once in the constructor without change notification. Its bill, cancel and back
        /// callbacks route into this view model.
        /// </summary>
        public Brilalin.LordaZo.Features.TableOrdering.TableTabsViewModel? TableTabsViewModel { get; private set; }
        public Brilalin.LordaZo.Features.Kitchen.KitchenDisplayViewModel? KitchenDisplayViewModel { get; private set; }

        /// <summary>
        /// Zero when the queue is absent; re-raised from the queue's PropertyChanged whenever its
        /// PendingCount changes.
        /// </summary>
        public int DeliveryPendingCount => DeliveryQueueViewModel?.PendingCount ?? 0;

        /// <summary>
        /// Module flags are looked up by key in the session on each read. The navigation methods
        /// for delivery, tables and kitchen display return early when their module is off.
        /// </summary>
        public bool IsDeliveryFeatureAvailable => _sessionService.IsModuleEnabled("delivery");

        public bool IsTableOrderingAvailable => _sessionService.IsModuleEnabled("table-ordering");

        public bool IsKitchenDisplayAvailable => _sessionService.IsModuleEnabled("kitchen-display");

        /// <summary>
        /// Starts in the online state to match IsOnline; UpdateConnectivityState replaces the brush
        /// on each check.
        /// </summary>
        [ObservableProperty]
        private Brush _connectionIndicatorBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));

        [ObservableProperty]
        private bool _isOnline = true;

        [ObservableProperty]
        private string _connectionStatusText = "Conectado a internet";

        /// <summary>
        /// Shown by ToggleConnectionStatus and hidden again by its three-second timer.
        /// </summary>
        [ObservableProperty]
        private bool _isConnectionStatusVisible;

        [ObservableProperty]
        private bool _isServerOnline = true;

        [ObservableProperty]
        private Brush _serverConnectionIndicatorBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));

        [ObservableProperty]
        private string _serverConnectionStatusText = "Conectado ao servidor";

        [ObservableProperty]
        private bool _isServerConnectionStatusVisible;

        /// <summary>
        /// Set by DeferUpdate when a found version was not installed, so ApplyUpdate can run later
        /// from the banner.
        /// </summary>
        [ObservableProperty]
        private bool _isUpdateAvailable;

        /// <summary>
        /// Filled only after the startup check finds a version; DeferUpdate relies on it to know
        /// that a newer version exists.
        /// </summary>
        [ObservableProperty]
        private string _updateVersion = string.Empty;

        [ObservableProperty]
        private bool _isUpdating;

        [ObservableProperty]
        private int _updateProgress;

        /// <summary>
        /// Raised last in Logout, after message registrations are removed and the session is
        /// cleared.
        /// </summary>
        public event EventHandler? LogoutRequested;

        /// <summary>
        /// Raises BarcodeScanned for input from the window given to AttachScanner. It is built in
        /// the constructor with callbacks for the scanner preferences and the sales-screen
        /// visibility.
        /// </summary>
        private readonly ScannerInputWatcher _scannerWatcher;

        /// <summary>
        /// Startup update timing in seconds: the wait before checking, the limit on the check
        /// itself, and how long a download runs before the skip option appears.
        /// </summary>
        private const int StartupUpdateDelaySeconds = 3;
        private const int UpdateCheckTimeoutSeconds = 30;
        private const int SkipRevealDelaySeconds = 120;

        /// <summary>
        /// Cancels the running update download. It is created before each download, cancelled by
        /// SkipUpdate, and disposed and nulled in the finally block of the method that created it.
        /// </summary>
        private CancellationTokenSource? _autoUpdateCts;

        /// <summary>
        /// Stays false until RevealSkipOptionAfterDelayAsync fires, so short downloads never offer
        /// skipping.
        /// </summary>
        [ObservableProperty]
        private bool _showSkipUpdateOption;

        /// <summary>
        /// Order here matters. Tabs are restored before StateChanged is hooked, so the restore
        /// itself schedules no save. Cart events are hooked after TabManager exists. Register info
        /// loads before the delivery, table and kitchen view models are resolved and started.
        /// </summary>
        public MainViewModel(
            IAuthService authService,
            IProductService productService,
            ISyncService syncService,
            ISessionService sessionService,
            IOrderService orderService,
            ICashRegisterService cashRegisterService,
            IServiceProvider serviceProvider,
            CashRegisterStorage cashRegisterStorage,
            IProductCacheRepository productCacheRepository,
            IPaymentMethodCacheRepository paymentMethodCacheRepository,
            IPrintService printService,
            CommunityToolkit.Mvvm.Messaging.IMessenger messenger,
            IPermissionService permissionService,
            TabStateStorage? tabStateStorage = null)
        {
            IsPaymentViewVisible = false;
            _authService = authService;
            _productService = productService;
            _syncService = syncService;
            _sessionService = sessionService;
            _orderService = orderService;
            _cashRegisterService = cashRegisterService;
            _serviceProvider = serviceProvider;
            _cashRegisterStorage = cashRegisterStorage;
            _productCacheRepository = productCacheRepository;
            _paymentMethodCacheRepository = paymentMethodCacheRepository;
            _printService = printService;
            _messenger = messenger;
            _permissionService = permissionService;
            _tabStateStorage = tabStateStorage;

            // Routes these two message types to the Receive methods; Logout removes all
            // registrations of this instance.
            _messenger.Register<CashRegisterClosedRemotelyMessage>(this);
            _messenger.Register<TerminalDetachedRemotelyMessage>(this);
            // The static lambda takes the recipient as a parameter instead of capturing this. It
            // posts to the UI dispatcher before touching SalesViewModel, and does nothing when
            // there is no current application.
            _messenger.Register<MainViewModel, ClientCompatibilityMessage>(this, static (recipient, message) =>
            {
                Application.Current?.Dispatcher.InvokeAsync(
                    () => recipient.SalesViewModel?.SetOutdatedTerminalsNotice(message.Notice));
            });

            // Both callbacks are read on each scan, so preference changes and view switches take
            // effect without rebuilding the watcher.
            _scannerWatcher = new ScannerInputWatcher(
                () => _sessionService.ScannerPreferences,
                () => IsPosViewVisible);
            // Async event handler; HandleBarcodeScannedAsync catches its own exceptions and
            // reports them as scan failures.
            _scannerWatcher.BarcodeScanned += async (_, code) => await HandleBarcodeScannedAsync(code);

            SalesViewModel = new SalesViewModel(_productService, _sessionService);
            TabManager = new TabManagerViewModel();
            // Restored before the StateChanged subscription below, so loading saved tabs does not
            // immediately schedule a write back.
            RestoreSavedTabs();
            // Every tab or cart state change schedules a debounced save of the whole tab snapshot.
            TabManager.StateChanged += (_, _) => ScheduleTabSave();

            SalesViewModel.ProductSelected += async (s, product) => await HandleProductSelectionAsync(product);
            // A barcode typed into the search box is cleared first so it does not stay as a
            // filter; the scan flow may then set SearchText to the product name.
            SalesViewModel.BarcodeSubmitted += async (_, code) =>
            {
                SalesViewModel.SearchText = string.Empty;
                await HandleBarcodeScannedAsync(code);
            };

            // Hooks the current cart now and again on every tab switch, since each tab has its own
            // CartViewModel with its own events.
            SubscribeToActiveCartEvents();
            TabManager.ActiveTabChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(CartViewModel));
                SubscribeToActiveCartEvents();
            };

            LoadCashRegisterInfo();
            StartTimeUpdater();

            // Reference data is reloaded into the product grid only while the sales screen is
            // showing; with another full-screen view open, the event is ignored here.
            _syncService.ReferenceDataUpdated += async (s, e) =>
            {
                if (IsPosViewVisible)
                {
                    await SalesViewModel.LoadDataAsync();
                }
            };

            // Posted to the UI dispatcher because LoadLastSyncTimeAsync sets a bound property.
            _syncService.SyncCompleted += (s, e) =>
            {
                Application.Current?.Dispatcher.InvokeAsync(async () => await LoadLastSyncTimeAsync());
            };

            // Initial load of the last-sync label, not awaited because a constructor cannot await.
            _ = LoadLastSyncTimeAsync();

            // The delivery queue is resolved and started here while still hidden; its PendingCount
            // feeds the DeliveryPendingCount badge.
            DeliveryQueueViewModel = _serviceProvider.GetRequiredService<Brilalin.LordaZo.Features.Delivery.DeliveryQueueViewModel>();
            DeliveryQueueViewModel.OrderAccepted += OnDeliveryOrderAccepted;
            // Menu availability opens from the queue and closes back to it, hence the paired
            // handlers.
            DeliveryQueueViewModel.MenuAvailabilityRequested += (_, _) => NavigateToMenuAvailability();
            DeliveryQueueViewModel.MenuAvailabilityClosed += (_, _) => NavigateBackFromMenuAvailability();
            DeliveryQueueViewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(Brilalin.LordaZo.Features.Delivery.DeliveryQueueViewModel.PendingCount))
                {
                    OnPropertyChanged(nameof(DeliveryPendingCount));
                }
            };
            DeliveryQueueViewModel.Start();

            TableTabsViewModel = _serviceProvider.GetRequiredService<Brilalin.LordaZo.Features.TableOrdering.TableTabsViewModel>();
            // Plain delegate properties, not events: the table view model calls back into this
            // class for charging, cancelling and leaving.
            TableTabsViewModel.BillRequestedHandler = HandleTableBillRequestedAsync;
            TableTabsViewModel.CancelRequestedHandler = HandleTableCancelRequestedAsync;
            TableTabsViewModel.BackRequestedHandler = NavigateBackFromTableTabs;
            TableTabsViewModel.Start();

            // Resolved but not started here; NavigateToKitchenDisplay starts it and
            // NavigateBackFromKitchenDisplay stops it.
            KitchenDisplayViewModel = _serviceProvider.GetRequiredService<Brilalin.LordaZo.Features.Kitchen.KitchenDisplayViewModel>();
            KitchenDisplayViewModel.BackRequestedHandler = NavigateBackFromKitchenDisplay;
        }

        /// <summary>
        /// Handles a close pushed for this terminal's register. Messages for another register, or
        /// any message while no register is linked, are ignored. The flag limits handling to once
        /// per register.
        /// </summary>
        public void Receive(CashRegisterClosedRemotelyMessage message)
        {
            if (_sessionService.CashRegisterId != message.CashRegisterId) return;
            if (_remoteCloseNotificationShown) return;

            _remoteCloseNotificationShown = true;

            // The work is posted to the UI dispatcher. Release runs first so the session no longer
            // points at the closed register. The pending-events push starts without waiting, and
            // the open-register dialog is shown only after the operator acknowledges the warning.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                ReleaseEndedCashRegister(message.CashRegisterId, closed: true);
                _ = FlushQueueAsync();

                string title = message.IsAdminOverride ? "Caixa fechado por administrador" : "Caixa fechado";
                string text = message.IsAdminOverride
                      ? "Este caixa foi fechado remotamente por um administrador."
                      : "Este caixa foi fechado por outro terminal.";

                MessageBox.Show(
                    $"{text} As vendas deste terminal que ainda estão na fila entram nele quando sincronizarem. Comandas abertas ficaram guardadas: decida em cada uma se cobra no próximo caixa ou cancela.",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Shows the open-register dialog; cancelling it leaves the terminal without a
                // register, and its logout choice logs out.
                await OpenNewCashRegister();
            });
        }

  
        /// <summary>
        /// Same flow as the remote close, but the release is marked as a detach, so the status text
        /// and the flag used differ.
        /// </summary>
        public void Receive(TerminalDetachedRemotelyMessage message)
        {
            if (_sessionService.CashRegisterId != message.CashRegisterId) return;
            if (_remoteDetachNotificationShown) return;

            _remoteDetachNotificationShown = true;

            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                ReleaseEndedCashRegister(message.CashRegisterId, closed: false);
                _ = FlushQueueAsync();

                MessageBox.Show(
                    "Este terminal foi desvinculado do caixa remotamente. As vendas na fila continuam subindo e as comandas abertas ficaram guardadas.",
                    "Terminal desvinculado", MessageBoxButton.OK, MessageBoxImage.Warning);

                await OpenNewCashRegister();
            });
        }

        /// <summary>
        /// Only a terminal attached to another user's register detaches before logout; an owner
        /// logs out with its register still open. Queued events are pushed first so this terminal's
        /// sales reach the register before the detach.
        /// </summary>
        [RelayCommand]
        private async Task Logout()
        {
            // Terminal ligado ao caixa de outro usuário: sai do caixa antes de
            // limpar a sessão
            if (HasCashRegisterOpen && !IsCashRegisterOwner &&
                _sessionService.StoreId.HasValue &&
                _sessionService.CashRegisterId.HasValue &&
                _sessionService.PosTerminalId.HasValue)
            {
                // Read once here because ReleaseEndedCashRegister below clears the session's
                // register id.
                var storeId = _sessionService.StoreId.Value;
                var cashRegisterId = _sessionService.CashRegisterId.Value;
                var terminalId = _sessionService.PosTerminalId.Value;

                try
                {
                    await FlushQueueAsync();
                    await _cashRegisterService.DetachTerminalAsync(storeId, cashRegisterId, terminalId);
                }
                catch (Exception)
                {
                    // sem rede: o desvínculo fica na fila e sobe depois
                }

                // Runs whether or not the detach call succeeded, so local state never stays
                // attached after logout.
                ReleaseEndedCashRegister(cashRegisterId, closed: false);
            }

            // Tabs are written synchronously before logout. Message registrations are removed
            // before the session is cleared, so no remote message is handled against an empty
            // session.
            SaveTabsNow();
            _messenger.UnregisterAll(this);
            await _authService.LogoutAsync();
            _sessionService.ClearSession();
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs only when one of the two close paths is enabled and a register id is known. The id
        /// is captured up front because the release later clears it from the session.
        /// </summary>
        [RelayCommand]
        private async Task CloseCashRegister()
        {
            if (!CanCloseCashRegister && !CanCloseWithLeaderPin) return;
            if (_sessionService.CashRegisterId is not { } cashRegisterId) return;

            string? leaderPin = null;
            // The leader-PIN path applies when this terminal owns the register but the session
            // says it may not close it. A cancelled or failed PIN prompt aborts before the close
            // dialog appears.
            if (CanCloseWithLeaderPin)
            {
                leaderPin = await AskLeaderPinAsync(
                    "Fechar caixa de outro usuário",
                    "Este caixa foi aberto por outro usuário. Digite o PIN do líder da loja para fechar.");
                if (leaderPin == null) return;
            }

            // The PIN is handed to the dialog before InitializeAsync. Only a confirmed dialog
            // releases the register and offers a new one; a cancelled dialog leaves everything
            // linked.
            var closeDialog = _serviceProvider.GetRequiredService<Features.CashRegister.CloseCashRegisterDialog>();
            closeDialog.LeaderPin = leaderPin;
            await closeDialog.InitializeAsync();

            if (closeDialog.ShowDialog() == true)
            {
                ReleaseEndedCashRegister(cashRegisterId, closed: true);
                await OpenNewCashRegister();
            }
        }

        /// <summary>
        /// Records a withdrawal or supply for the open register. The leader-PIN prompt is passed as
        /// a callback, so the movement view model decides whether to ask; the prompt text names the
        /// movement by its label and kind.
        /// </summary>
        [RelayCommand]
        private async Task RecordCashMovement(CashMovementType type)
        {
            if (!CanRecordCashMovement || _sessionService.CashRegisterId is not { } cashRegisterId)
                return;

            var label = CashMovementRules.Label(type);

            var viewModel = new Features.CashRegister.CashMovementViewModel(
                type,
                _serviceProvider.GetRequiredService<ICashMovementService>(),
                _sessionService,
                () => AskLeaderPinAsync(
                    $"Autorizar {label.ToLowerInvariant()}",
                    $"Digite o PIN do líder da loja para registrar {(type == CashMovementType.Withdrawal ? "a sangria" : "o suprimento")}."));

            var dialog = new Features.CashRegister.CashMovementDialog(viewModel);
            // The main window becomes owner only when visible; WPF rejects an owner window that
            // has not been shown.
            if (Application.Current?.MainWindow is { IsVisible: true } main)
                dialog.Owner = main;

            // Nothing more happens unless the dialog was confirmed and actually produced a
            // recorded movement.
            if (dialog.ShowDialog() != true)
                return;

            if (viewModel.RecordedMovement is not { } movement)
                return;

            // o troco sai da gaveta: abre antes da bobina rodar
            PrintCashMovementReceipt(movement);

            // Formats with the Brazilian culture regardless of machine settings, so an amount of
            // 150.5 shows as R$ 150,50.
            var amount = movement.Amount.ToString("C2", new System.Globalization.CultureInfo("pt-BR"));
            MessageBox.Show(
                type == CashMovementType.Withdrawal
                    ? $"Sangria de {amount} registrada."
                    : $"Suprimento de {amount} registrado.",
                label,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Abre a gaveta e imprime o recibo da sangria/suprimento —
        /// fire-and-forget: o movimento já foi gravado, falha de
        /// impressora não desfaz nada.
        /// </summary>
        private void PrintCashMovementReceipt(RecordedCashMovement movement)
        {
            // The outer guard covers building the receipt data. The inner guard covers the printer
            // calls, which run on the thread pool so printing never blocks the UI thread.
            try
            {
                var receipt = new CashMovementReceiptData
                {
                    StoreName = _sessionService.StoreName ?? string.Empty,
                    Type = movement.Type,
                    Reason = movement.Reason,
                    Amount = movement.Amount,
                    Note = movement.Note,
                    OccurredAt = movement.OccurredAtUtc.ToLocalFromUtc(),
                    TerminalId = movement.PosTerminalId?.ToString("N")[..8].ToUpperInvariant(),
                    OperatorName = _sessionService.CashierName ?? string.Empty,
                    AuthorizedByLeaderPin = movement.AuthorizedByLeaderPin
                };

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The drawer command goes out before the receipt prints; a drawer failure
                        // also skips printing, since both share one try.
                        await _printService.OpenCashDrawerAsync();
                        await _printService.PrintCashMovementReceiptAsync(receipt);
                    }
                    catch (Exception)
                    {
                        // falha de impressora nunca desfaz o movimento gravado
                    }
                });
            }
            catch (Exception)
            {
                // montar os dados do recibo nunca desfaz o movimento gravado
            }
        }

        /// <summary>
        /// Needs store, register and terminal ids in the session and a Yes from the operator;
        /// otherwise nothing changes.
        /// </summary>
        [RelayCommand]
        private async Task DetachCashRegister()
        {
            if (_sessionService.StoreId is not { } storeId ||
                _sessionService.CashRegisterId is not { } cashRegisterId ||
                _sessionService.PosTerminalId is not { } terminalId)
                return;

            var result = MessageBox.Show(
                "Deseja desvincular este terminal do caixa?\n\nComandas abertas ficam guardadas e você poderá selecionar outro caixa em seguida.",
                "Desvincular Caixa",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Sobe a fila antes de desvincular; sem rede, o desvínculo
                // fica na fila e sobe depois
                await FlushQueueAsync();

                // Failed keeps the terminal linked and stops. Queued, and any other outcome,
                // releases locally; Queued also warns that the server has not received the detach
                // yet.
                var outcome = await _cashRegisterService.DetachTerminalAsync(storeId, cashRegisterId, terminalId);

                if (outcome == DetachOutcome.Failed)
                {
                    MessageBox.Show("O servidor recusou o desvínculo. Atualize e tente novamente.", "Erro",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ReleaseEndedCashRegister(cashRegisterId, closed: false);

                if (outcome == DetachOutcome.Queued)
                {
                    MessageBox.Show(
                        "O desvínculo será enviado ao servidor quando a conexão voltar. As vendas deste terminal continuam na fila.",
                        "Desvinculado sem conexão",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // After a successful or queued detach, the operator is offered a new register
                // right away.
                await OpenNewCashRegister();
            }
            catch (Exception ex)
            {
                // Exceptions from the push, the detach call or the follow-up dialogs are shown to
                // the operator here.
                MessageBox.Show($"Erro ao desvincular: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing while a register is open, so remote handlers and post-close calls cannot
        /// stack open dialogs.
        /// </summary>
        [RelayCommand]
        private async Task OpenNewCashRegister()
        {
            if (HasCashRegisterOpen)
                return;

            var dialog = _serviceProvider.GetRequiredService<Features.CashRegister.OpenCashRegisterDialog>();

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow != null && mainWindow.IsVisible)
            {
                dialog.Owner = mainWindow;
            }

            // A cancelled dialog either logs out, when the dialog asked for that, or leaves the
            // terminal without a register and refreshes the exit options so only opening stays
            // enabled.
            if (dialog.ShowDialog() != true)
            {
                if (dialog.LogoutRequested)
                {
                    await Logout();
                    return;
                }

                CashRegisterInfo = "Caixa não aberto";
                RefreshCashRegisterExitOptions();
                return;
            }

            // On success the remote-notification flags reset, so messages for the new register are
            // shown again. State reloads from the session the dialog filled, and a save is
            // scheduled so stored tabs carry the new register id.
            _remoteCloseNotificationShown = false;
            _remoteDetachNotificationShown = false;
            LoadCashRegisterInfo();
            ScheduleTabSave();
            // Yields so the closed dialog and refreshed bindings settle before the retained-tab
            // questions start.
            await Task.Yield();
            ResolveRetainedTabs();
        }

        /// <summary>
        /// Limpeza única de estado ao fim do vínculo com o caixa — fechar e
        /// desvincular passam pelo mesmo ponto. As comandas abertas ficam
        /// guardadas para decidir no próximo caixa.
        /// </summary>
        private void ReleaseEndedCashRegister(Guid cashRegisterId, bool closed)
        {
            _sessionService.CashRegisterId = null;
            // With no register linked, the terminal counts as owner again.
            _sessionService.IsCashRegisterOwner = true;
            _sessionService.CashRegisterOwnerUserId = null;
            _cashRegisterStorage.Clear();

            // TabManager keeps the open tabs but ties them to the ended register; TabRetention
            // then treats them as retained until they are charged or cancelled.
            TabManager.RetainTabsForEndedRegister(cashRegisterId);
            TableTabsViewModel?.OnCashRegisterReleased();

            HasCashRegisterOpen = false;
            IsCashRegisterOwner = true;
            CashRegisterInfo = closed ? "Caixa encerrado" : "Caixa desvinculado";
            RefreshCashRegisterExitOptions();
            SaveTabsNow();
        }

        /// <summary>Melhor esforço: sem rede fica na fila, sobe depois.</summary>
        private async Task FlushQueueAsync()
        {
            // Callers go on regardless of the outcome; any exception from the push is swallowed.
            try
            {
                await _syncService.PushPendingEventsAsync(true);
            }
            catch (Exception)
            {
                // melhor esforço
            }
        }

        /// <summary>
        /// Asks about each retained tab in turn. Yes charges it into the current register. No asks
        /// for a second confirmation that defaults to No before cancelling. Cancel leaves it
        /// retained, and HandleProceedToPayment will ask again.
        /// </summary>
        private void ResolveRetainedTabs()
        {
            // Without an open register there is nowhere to charge, so the questions wait for the
            // next OpenNewCashRegister.
            if (!HasCashRegisterOpen)
            {
                return;
            }

            foreach (var tab in TabRetention.Retained(TabManager.Tabs))
            {
                // The total uses N2 in the current culture, so 42.5 shows as 42,50 on a pt-BR
                // system.
                var answer = MessageBox.Show(
                    $"A comanda {tab.DisplayName} (R$ {tab.Cart.Total:N2}) ficou aberta de um caixa encerrado.\n\n" +
                    "Sim: cobrar neste caixa.\n" +
                    "Não: cancelar a comanda.\n" +
                    "Cancelar: decidir depois.",
                    "Comanda de caixa encerrado",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (answer == MessageBoxResult.Yes)
                {
                    TabManager.ChargeRetainedTab(tab);
                }
                else if (answer == MessageBoxResult.No)
                {
                    var confirm = MessageBox.Show(
                        $"A comanda {tab.DisplayName} será descartada sem cobrança. Confirma?",
                        "Cancelar comanda",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);

                    if (confirm == MessageBoxResult.Yes)
                    {
                        TabManager.CancelRetainedTab(tab);
                    }
                }
            }
        }

        /// <summary>
        /// TabRetention.Resolve combines the stored state with the session's current register id; a
        /// null result means there is nothing to restore.
        /// </summary>
        private void RestoreSavedTabs()
        {
            if (_tabStateStorage == null)
            {
                return;
            }

            var state = TabRetention.Resolve(_tabStateStorage.Load(), _sessionService.CashRegisterId);
            if (state == null)
            {
                return;
            }

            TabManager.Restore(state);

            // Comandas que ficaram de outro caixa vão para o fluxo de
            // cobrança/cancelamento, só quando a aplicação estiver ociosa
            if (TabManager.HasRetainedTabs && _sessionService.HasActiveCashRegister())
            {
                // Posted at ApplicationIdle because this runs inside the constructor; the
                // questions appear once the dispatcher is idle, not during construction.
                Application.Current?.Dispatcher.BeginInvoke(new Action(ResolveRetainedTabs), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Debounces saves by 400 ms. The snapshot is taken now, and only the write waits. For
        /// three changes 100 ms apart, the first two delays are cancelled and one write happens
        /// about 400 ms after the third, using the third snapshot.
        /// </summary>
        private void ScheduleTabSave()
        {
            if (_tabStateStorage == null)
            {
                return;
            }

            _tabSaveDebounce?.Cancel();
            // A new source replaces the field before the delay starts, so the next call cancels
            // exactly this pending write.
            var cancel = _tabSaveDebounce = new CancellationTokenSource();
            var snapshot = TabManager.Snapshot(_sessionService.CashRegisterId);
            var storage = _tabStateStorage;

            // ContinueWith runs even for a cancelled delay, hence the IsCanceled check. The write
            // runs on the thread pool through the default scheduler.
            Task.Delay(400, cancel.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    storage.Save(snapshot);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>Grava agora, cancelando o debounce.</summary>
        private void SaveTabsNow()
        {
            // Cancelling first stops an older pending snapshot from overwriting this one when its
            // delay ends.
            _tabSaveDebounce?.Cancel();
            _tabStateStorage?.Save(TabManager.Snapshot(_sessionService.CashRegisterId));
        }

        /// <summary>
        /// Returns the typed PIN only when the dialog was confirmed and authenticated. Any other
        /// result is null, which every caller treats as an abort.
        /// </summary>
        private async Task<string?> AskLeaderPinAsync(string? title = null, string? subtitle = null)
        {
            var dialog = new Features.Admin.LeaderPinDialog(await LoadLeaderPinCheckAsync(), title, subtitle);
            if (Application.Current?.MainWindow is { IsVisible: true } main)
                dialog.Owner = main;

            return dialog.ShowDialog() == true && dialog.IsAuthenticated ? dialog.EnteredPin : null;
        }

        /// <summary>Hash do PIN do líder vem do cache local — funciona offline.</summary>
        private async Task<Func<string, bool>> LoadLeaderPinCheckAsync()
        {
            // Without a store id, or when the cache lookup throws, store stays null and the
            // verifier passes null hash and salt to LeaderPin.Verify.
            LocalStore? store = null;
            try
            {
                if (_sessionService.StoreId is { } storeId)
                    store = await _productCacheRepository.GetStoreByIdAsync(storeId.ToString());
            }
            catch (Exception)
            {
                // segue sem os dados da loja
            }

            // The verifier captures the store loaded once here, so every attempt in the dialog is
            // checked against the same hash and salt.
            return pin => LeaderPin.Verify(pin, store?.LeaderPinHash, store?.LeaderPinSalt);
        }

        /// <summary>
        /// Prints the active cart as a kitchen ticket without charging it. The active tab's name
        /// serves as the order number, or a question mark when no tab is active.
        /// </summary>
        [RelayCommand]
        private async Task PrintKitchenTicket()
        {
            if (!CartViewModel.Items.Any())
            {
                MessageBox.Show("Carrinho vazio. Adicione produtos antes de imprimir.", "Carrinho Vazio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var activeTabLabel = TabManager.ActiveTab?.DisplayName ?? "?";
            // Addon labels come from SaleReprint.AddonLabel. Combo component summaries are set
            // only for combo lines and left null otherwise.
            var ticketData = new KitchenTicketData
            {
                StoreName = _sessionService.StoreName ?? "",
                OrderNumber = activeTabLabel,
                OrderDate = DateTime.Now,
                Items = CartViewModel.Items.Select(ci => new KitchenTicketItem
                {
                    ProductName = ci.ProductName,
                    Quantity = ci.Quantity,
                    VariationText = ci.VariationText,
                    Addons = ci.SelectedAddons?.Select(a => SaleReprint.AddonLabel(a.Addon.AddonProductName, a.Quantity)).ToList(),
                    ComboComponents = ci.ComboComponents.Any() ? ci.ComboComponents.Select(c => c.Summary).ToList() : null
                }).ToList()
            };

            // The print service reports success as a bool; a false result only warns, and the cart
            // stays unchanged.
            var success = await _printService.PrintKitchenTicketAsync(ticketData, true);

            if (!success)
            {
                MessageBox.Show("Não foi possível imprimir a comanda.\nVerifique se a impressora está configurada e ligada.",
                    "Erro de Impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Atualização automática na inicialização. Baixa e aplica sozinha;
        /// sem rede ou erro, segue com a versão atual e não incomoda.
        /// "Depois" só aparece se o download demorar.
        /// </summary>
        public async Task RunStartupAutoUpdateAsync()
        {
            UpdateLog.Write("RunStartupAutoUpdate: invoked.");
            try
            {
                // Waits StartupUpdateDelaySeconds before checking. The check has its own timeout,
                // and a timed-out check returns quietly without DeferUpdate, since UpdateVersion
                // is still empty.
                await Task.Delay(TimeSpan.FromSeconds(StartupUpdateDelaySeconds));

                var updateService = _serviceProvider.GetRequiredService<IUpdateService>();

                string? version;
                using (var checkCts = new CancellationTokenSource(TimeSpan.FromSeconds(UpdateCheckTimeoutSeconds)))
                {
                    try
                    {
                        version = await updateService.CheckForUpdateAsync(checkCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }

                if (string.IsNullOrEmpty(version))
                {
                    UpdateLog.Write("RunStartupAutoUpdate: no version returned by check — nothing to do.");
                    return;
                }

                UpdateLog.Write($"RunStartupAutoUpdate: update found {version} — starting download.");

                // State is set before the download: UpdateVersion for the banner fallback, a fresh
                // token source for SkipUpdate, and progress reset to zero.
                UpdateVersion = version;
                _autoUpdateCts = new CancellationTokenSource();
                IsUpdating = true;
                ShowSkipUpdateOption = false;
                UpdateProgress = 0;

                try
                {
                    await DownloadWithSkipRevealAsync(updateService);
                }
                catch (OperationCanceledException)
                {
                    // "Depois" foi clicado — segue com a versão atual
                    DeferUpdate();
                    return;
                }

                // aplicar o update fecha o processo: para a sync de fundo antes
                (Application.Current as App)?.StopBackgroundSync();
                // If ApplyUpdateAndRestart returns instead of ending the process, finally still
                // resets the update UI.
                updateService.ApplyUpdateAndRestart();
            }
            catch (Exception)
            {
                // Any other failure, from resolving the service to applying the update, defers
                // silently, so startup never shows an update error.
                DeferUpdate();
            }
            finally
            {
                IsUpdating = false;
                ShowSkipUpdateOption = false;
                _autoUpdateCts?.Dispose();
                _autoUpdateCts = null;
            }
        }

        /// <summary>
        /// Baixa reportando progresso; o "Depois" só aparece depois de
        /// SkipRevealDelaySeconds.
        /// </summary>
        private async Task DownloadWithSkipRevealAsync(IUpdateService updateService)
        {
            // Progress captures the synchronization context current at its creation and posts each
            // percent report there before UpdateProgress changes.
            var progress = new Progress<int>(percent => UpdateProgress = percent);

            // The reveal timer has its own token, cancelled in finally whether the download
            // finishes, fails or is skipped. A 30-second download never shows the skip option; a
            // 150-second one shows it after 120 seconds.
            var revealCts = new CancellationTokenSource();
            _ = RevealSkipOptionAfterDelayAsync(revealCts.Token);

            try
            {
                // The caller must have created _autoUpdateCts first. SkipUpdate cancels that
                // token, which surfaces here as OperationCanceledException.
                await updateService.DownloadUpdateAsync(progress, _autoUpdateCts!.Token);
            }
            finally
            {
                revealCts.Cancel();
                revealCts.Dispose();
            }
        }

        /// <summary>
        /// Fire-and-forget helper; being cancelled is its normal way to end when the download is
        /// quick.
        /// </summary>
        private async Task RevealSkipOptionAfterDelayAsync(CancellationToken token)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(SkipRevealDelaySeconds), token);
                ShowSkipUpdateOption = true;
            }
            catch (OperationCanceledException)
            {
                // download terminou antes do delay — nada pra revelar
            }
        }

        /// <summary>
        /// Falha ou adiamento: se a checagem achou versão, o banner deixa o
        /// update disponível em vez de perder o fato de que existe versão nova.
        /// </summary>
        private void DeferUpdate()
        {
            // UpdateVersion is set only after a successful check, so failures before that point
            // leave the banner hidden.
            if (!string.IsNullOrEmpty(UpdateVersion))
            {
                IsUpdateAvailable = true;
            }
        }

        /// <summary>
        /// No-op when no download is running, since the source is null outside a download.
        /// </summary>
        [RelayCommand]
        private void SkipUpdate()
        {
            _autoUpdateCts?.Cancel();
        }

        /// <summary>
        /// Banner path for a version found earlier. It runs the same download and apply steps as
        /// startup, but other errors are shown to the operator before the banner is kept through
        /// DeferUpdate.
        /// </summary>
        [RelayCommand]
        private async Task ApplyUpdate()
        {
            _autoUpdateCts = new CancellationTokenSource();
            try
            {
                IsUpdating = true;
                ShowSkipUpdateOption = false;
                UpdateProgress = 0;

                var updateService = _serviceProvider.GetRequiredService<IUpdateService>();
                await DownloadWithSkipRevealAsync(updateService);

                (Application.Current as App)?.StopBackgroundSync();
                updateService.ApplyUpdateAndRestart();
            }
            catch (OperationCanceledException)
            {
                // adiado — update segue disponível no banner
                DeferUpdate();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao atualizar: {ex.Message}", "Erro de Atualização",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                DeferUpdate();
            }
            finally
            {
                IsUpdating = false;
                ShowSkipUpdateOption = false;
                _autoUpdateCts?.Dispose();
                _autoUpdateCts = null;
            }
        }

        /// <summary>
        /// The cart that currently has this class's handlers, kept so a tab switch can unhook the
        /// old cart; without it a background tab's cart could still start payment.
        /// </summary>
        private CartViewModel? _subscribedCart;

        private void SubscribeToActiveCartEvents()
        {
            if (_subscribedCart != null)
            {
                _subscribedCart.ProceedToPayment -= OnProceedToPayment;
                _subscribedCart.EditItemRequested -= OnEditItemRequested;
                _subscribedCart.ViewRecipeRequested -= OnViewRecipeRequested;
            }

            // CartViewModel is by now the newly active tab's cart.
            _subscribedCart = CartViewModel;
            _subscribedCart.ProceedToPayment += OnProceedToPayment;
            _subscribedCart.EditItemRequested += OnEditItemRequested;
            _subscribedCart.ViewRecipeRequested += OnViewRecipeRequested;
        }

        private void OnProceedToPayment(object? sender, EventArgs e)
        {
            HandleProceedToPayment();
        }

        /// <summary>
        /// async void because it is an event handler; HandleEditCartItemAsync catches its own
        /// exceptions.
        /// </summary>
        private async void OnEditItemRequested(object? sender, Brilalin.LordaZo.Core.Models.Cart.CartItemDto item)
        {
            await HandleEditCartItemAsync(item);
        }

        /// <summary>
        /// async void because it is an event handler; HandleViewRecipeAsync catches its own
        /// exceptions.
        /// </summary>
        private async void OnViewRecipeRequested(object? sender, Brilalin.LordaZo.Core.Models.Cart.CartItemDto item)
        {
            await HandleViewRecipeAsync(item);
        }

        /// <summary>
        /// Edita a linha na própria posição, reabrindo o wizard do produto com
        /// os campos pré-carregados da linha.
        /// </summary>
        private async Task HandleEditCartItemAsync(Brilalin.LordaZo.Core.Models.Cart.CartItemDto item)
        {
            try
            {
                // The line must still be in the cart and editable. Its index is kept so the
                // replacement lands at the same position.
                var index = CartViewModel.Items.IndexOf(item);
                if (index < 0 || !item.CanEdit)
                {
                    return;
                }

                // Product details are reloaded from the cache, so edits use the current catalog. A
                // product no longer cached, or a combo, cannot be edited in place.
                var productDetail = (await _productCacheRepository.GetProductByIdAsync(item.ProductId.ToString()))
                    ?.GetProductDetails();

                if (productDetail == null || productDetail.IsCombo)
                {
                    MessageBox.Show("Este item não pode mais ser editado. Remova-o e adicione novamente.",
                        "Editar item", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Linha de variação: o seletor de variação abre primeiro, e o
                // wizard (se houver mais passos) já nasce com a nova variação.
                if (item.VariantId != null && productDetail.HasVariantGrid)
                {
                    EditVariantCartItem(index, item, productDetail);
                    return;
                }

                // The configure callback preloads the wizard from the line; passing it always
                // selects the current wizard, never the legacy one.
                var wizardResult = ShowProductWizardDialog(
                    productDetail,
                    configure: vm => vm.LoadFromCartItem(item));

                if (wizardResult == null || !wizardResult.IsConfirmed)
                {
                    return;
                }

                // Assigning by index replaces the line in place; an edited line is never merged
                // with another.
                CartViewModel.Items[index] = CartItemDto.FromProductWizardResult(wizardResult, wizardResult.Quantity);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao editar item:\n\n{ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the picker preselected with the line's variant and quantity. With no further steps
        /// the new variant replaces the line directly; otherwise the wizard opens preloaded from
        /// the line but with the newly picked variant.
        /// </summary>
        private void EditVariantCartItem(int index, CartItemDto item, ProductDetailDto productDetail)
        {
            var hasMoreSteps = NeedsWizardAfterVariant(productDetail);

            var picked = ShowVariantPickerDialog(productDetail, hasMoreSteps, item);
            if (picked == null) return;

            var (newVariant, quantity) = picked.Value;

            if (!hasMoreSteps)
            {
                CartViewModel.Items[index] = CartItemDto.FromVariant(productDetail, newVariant, quantity);
                return;
            }

            var wizardResult = ShowProductWizardDialog(
                productDetail,
                configure: vm => vm.LoadFromCartItem(item),
                selectedVariant: newVariant);

            if (wizardResult == null || !wizardResult.IsConfirmed) return;

            CartViewModel.Items[index] = CartItemDto.FromProductWizardResult(wizardResult, wizardResult.Quantity);
        }

        /// <summary>
        /// Decides how a picked product enters the cart, in order: missing from the cache or
        /// without details adds it plainly; a variant grid opens the picker; a combo runs the combo
        /// flow; no variations, addons or packagings adds it plainly; anything else opens the
        /// wizard.
        /// </summary>
        private async Task HandleProductSelectionAsync(ProductDto product)
        {
            try
            {
                var localProduct = await _productCacheRepository.GetProductByIdAsync(product.Id.ToString());

                if (localProduct == null)
                {
                    CartViewModel.AddProduct(product);
                    return;
                }

                var detail = localProduct.GetProductDetails();
                if (detail == null)
                {
                    CartViewModel.AddProduct(product);
                    return;
                }

                // Produto por variação: a grade substitui o wizard de variação.
                if (detail.HasVariantGrid)
                {
                    SellVariant(detail, null);
                    return;
                }

                // Combos: fluxo próprio — wizard de variação/adicional por componente
                // e, se o combo tiver embalagem, o wizard também para escolher.
                if (detail.IsCombo)
                {
                    await HandleComboSelectionAsync(detail);
                    return;
                }

                if (!detail.HasVariations && !detail.HasAddons && !detail.HasPackagings)
                {
                    CartViewModel.AddProduct(product);
                    return;
                }

                var wizardResult = ShowProductWizardDialog(detail);

                if (wizardResult == null || !wizardResult.IsConfirmed)
                {
                    return;
                }

                AddWizardResultToCart(wizardResult);
            }
            catch (Exception ex)
            {
                // On any error the operator is told and the product is still added plainly, so a
                // failing options flow does not lose the pick.
                MessageBox.Show($"Erro ao processar seleção do produto:\n\n{ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                CartViewModel.AddProduct(product);
            }
        }

        /// <summary>
        /// Works in two passes. The first looks up each component in SortOrder and decides whether
        /// it is fixed, locked or needs a wizard; the second asks the questions in that order.
        /// Cancelling any component or packaging wizard abandons the whole combo and adds nothing.
        /// </summary>
        private async Task HandleComboSelectionAsync(ProductDetailDto comboDetail)
        {
            var plans = new List<ComboComponentPlan>();

            foreach (var comboItem in comboDetail.ComboItems.OrderBy(c => c.SortOrder))
            {
                var componentProduct = await _productCacheRepository.GetProductByIdAsync(comboItem.ProductId.ToString());
                // A component missing from the cache has null details, never gets a wizard, and is
                // added using only its plan values.
                var componentDetail = componentProduct?.GetProductDetails();

                var variationIsFixed = !comboItem.AllowVariationChoice;

                // A locked variation exists only when the choice is fixed, the combo item names a
                // variation, and that variation is still among the component's recipe variations.
                var lockedVariation = variationIsFixed &&
                                      comboItem.VariationId != null && componentDetail != null
                    ? componentDetail.RecipeVariations.FirstOrDefault(v => v.Id == comboItem.VariationId.Value)
                    : null;

                // Variação fixa que sumiu do catálogo: o componente volta para
                // a variação base.
                if (variationIsFixed
                    && comboItem.VariationId != null
                    && componentDetail != null
                    && lockedVariation == null)
                    comboItem.VariationId = null;

                // && binds tighter than ||: a wizard opens for choosable variations, or for addons
                // even when the variation is fixed, so a fixed-variation component with addons
                // asks only for addons.
                var needsWizard = componentDetail != null &&
                                  (componentDetail.HasVariations && !variationIsFixed || componentDetail.HasAddons);

                plans.Add(new ComboComponentPlan(comboItem, componentDetail,
                    VariationIsFixed: variationIsFixed, LockedVariation: lockedVariation, NeedsWizard: needsWizard));
            }

            // Counts wizard steps for the progress shown in each dialog. With three components of
            // which two need wizards, the contexts are 1 of 2 and 2 of 2.
            var questioned = plans.Count(p => p.NeedsWizard);
            var questionIndex = 0;
            var selections = new List<ComboComponentSelection>();

            foreach (var plan in plans)
            {
                RecipeVariationDto? chosenVariation = null;
                var addons = new List<SelectedAddonItem>();

                // Cada componente que pede escolha ganha o próprio wizard, com o
                // progresso dentro do combo.
                if (plan.NeedsWizard)
                {
                    questionIndex++;
                    // lockedVariationIsBase covers a fixed choice without a locked variation,
                    // either because there was no variation id or because it was cleared above;
                    // the wizard then pins the base variation.
                    var componentWizard = ShowProductWizardDialog(
                        plan.Detail!,
                        includePackaging: false,
                        lockedVariation: plan.LockedVariation,
                        lockedVariationIsBase: plan.VariationIsFixed && plan.LockedVariation == null,
                        comboContext: new ComboComponentContext(comboDetail.Name, questionIndex, questioned));

                    if (componentWizard == null || !componentWizard.IsConfirmed)
                    {
                        return;
                    }

                    chosenVariation = componentWizard.SelectedVariation;
                    addons = componentWizard.SelectedAddons;
                }
                else if (plan.VariationIsFixed)
                {
                    chosenVariation = plan.LockedVariation;
                }

                // BaseVariationName is filled only when no variation was chosen, so the line can
                // still name the base variation.
                selections.Add(new ComboComponentSelection
                {
                    ComboItemId = plan.Item.Id,
                    ComponentProductId = plan.Item.ProductId,
                    ProductName = plan.Item.ProductName,
                    Quantity = (int)plan.Item.Quantity,
                    SelectedVariation = chosenVariation,
                    BaseVariationName = chosenVariation == null ? plan.Detail?.BaseVariationName : null,
                    VariationIsFixed = plan.VariationIsFixed,
                    SelectedAddons = addons
                });
            }

            ProductWizardResult? packagingSelection = null;
            if (comboDetail.HasPackagings)
            {
                // Packaging is asked once for the combo as a whole, after all components, with the
                // components' summed price contributions passed to the wizard.
                packagingSelection = ShowProductWizardDialog(
                    comboDetail,
                    includePackaging: true,
                    committedExtraPrice: selections.Sum(c => c.PriceContribution),
                    comboContext: new ComboComponentContext(comboDetail.Name, 0, 0));

                if (packagingSelection == null || !packagingSelection.IsConfirmed)
                {
                    return;
                }
            }

            // Combos are always added as a new line and never merged.
            CartViewModel.Items.Add(CartItemDto.FromCombo(comboDetail, selections, packagingSelection));
        }

        /// <summary>
        /// Opens the product wizard modally over a darkening overlay and returns its result only
        /// when the dialog closes with a true result, otherwise null. The legacy wizard is used
        /// only in the legacy sales flow when no configure callback is given.
        /// </summary>
        private ProductWizardResult? ShowProductWizardDialog(
            ProductDetailDto productDetail,
            bool includePackaging = true,
            decimal committedExtraPrice = 0m,
            Action<ProductWizardDialogViewModel>? configure = null,
            RecipeVariationDto? lockedVariation = null,
            bool lockedVariationIsBase = false,
            ComboComponentContext? comboContext = null,
            ProductVariantDto? selectedVariant = null)
        {
            // Assumes a current application with a main window. The overlay is skipped when the
            // window content is not a Grid.
            var mainWindow = Application.Current.MainWindow;

            // Escurece a janela principal com um overlay enquanto o diálogo
            // está aberto
            var mainGrid = mainWindow.Content as Grid;
            Border? hoverSuppressor = null;
            if (mainGrid != null)
            {
                // The overlay spans 100 rows and columns, which WPF limits to the grid's real
                // size, so it covers everything. It sits at Z-index 1000 above other children and
                // ignores hit tests, so it never takes input.
                hoverSuppressor = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                    IsHitTestVisible = false
                };
                Grid.SetRowSpan(hoverSuppressor, 100);
                Grid.SetColumnSpan(hoverSuppressor, 100);
                Panel.SetZIndex(hoverSuppressor, 1000);
                mainGrid.Children.Add(hoverSuppressor);
            }

            try
            {
                if (UseLegacySalesFlow && configure == null)
                {
                    var legacyDialog = new LegacyProductWizardDialog
                    {
                        Owner = mainWindow
                    };

                    // The callback lets the view model close the dialog with a true result when
                    // the operator confirms.
                    var legacyViewModel = new LegacyProductWizardDialogViewModel(
                        productDetail,
                        () => legacyDialog.DialogResult = true,
                        includePackaging,
                        committedExtraPrice,
                        lockedVariation,
                        lockedVariationIsBase,
                        comboContext,
                        selectedVariant);

                    legacyDialog.DataContext = legacyViewModel;
                    return legacyDialog.ShowDialog() == true ? legacyViewModel.Result : null;
                }

                var dialog = new ProductWizardDialog
                {
                    Owner = mainWindow
                };

                var viewModel = new ProductWizardDialogViewModel(
                    productDetail,
                    () => dialog.DialogResult = true,
                    includePackaging,
                    committedExtraPrice,
                    lockedVariation,
                    lockedVariationIsBase,
                    comboContext,
                    selectedVariant);

                // configure runs after construction and before the dialog is shown, so preloaded
                // values are in place when it first renders.
                configure?.Invoke(viewModel);

                dialog.DataContext = viewModel;
                return dialog.ShowDialog() == true ? viewModel.Result : null;
            }
            finally
            {
                // Removed in finally, so the overlay goes away even when the dialog throws.
                if (hoverSuppressor != null && mainGrid != null)
                {
                    mainGrid.Children.Remove(hoverSuppressor);
                }
            }
        }

        /// <summary>
        /// A scanned variant skips the picker with a quantity of one. A null variant opens the
        /// picker, and cancelling the picker adds nothing.
        /// </summary>
        private void SellVariant(ProductDetailDto productDetail, ProductVariantDto? scannedVariant)
        {
            bool hasMoreSteps = NeedsWizardAfterVariant(productDetail);
            ProductVariantDto variant;
            int quantity = 1;

            if (scannedVariant != null)
            {
                variant = scannedVariant;
            }
            else
            {
                var picked = ShowVariantPickerDialog(productDetail, hasMoreSteps);
                if (picked == null) return;
                (variant, quantity) = picked.Value;
            }

            // Without more steps the variant goes straight to the cart, merging where possible.
            // Otherwise the wizard opens with the variant already chosen, and its result is added.
            if (!hasMoreSteps)
            {
                AddVariantToCart(productDetail, variant, quantity);
                return;
            }

            var wizardResult = ShowProductWizardDialog(productDetail, selectedVariant: variant);
            if (wizardResult == null || !wizardResult.IsConfirmed) return;

            AddWizardResultToCart(wizardResult);
        }

        /// <summary>
        /// Any variation, addon or packaging step means the wizard follows the variant choice.
        /// </summary>
        private static bool NeedsWizardAfterVariant(ProductDetailDto productDetail)
            => productDetail.HasVariations || productDetail.HasAddons || productDetail.HasPackagings;

        /// <summary>
        /// Merges into an existing mergeable line of the same product and variant by running
        /// IncrementQuantityCommand once per unit; a quantity of 3 runs it three times, so the
        /// cart's own increment logic applies. Otherwise a new line is added with the full
        /// quantity.
        /// </summary>
        private void AddVariantToCart(ProductDetailDto productDetail, ProductVariantDto variant, int quantity)
        {
            var existing = CartViewModel.Items.FirstOrDefault(item =>
                TableOrderIntake.IsMergeable(item) && Core.Variants.VariantCartLine.SameLine(item, productDetail.Id, variant.Id));

            if (existing != null)
            {
                for (var i = 0; i < quantity; i++)
                {
                    CartViewModel.IncrementQuantityCommand.Execute(existing);
                }

                return;
            }

            CartViewModel.Items.Add(CartItemDto.FromVariant(productDetail, variant, quantity));
        }

        /// <summary>
        /// Returns the picked variant and quantity, or null when cancelled or when nothing was
        /// picked. It uses the same overlay as the wizard.
        /// </summary>
        private (ProductVariantDto Variant, int Quantity)? ShowVariantPickerDialog(
            ProductDetailDto productDetail, bool hasMoreSteps, CartItemDto? editing = null)
        {
            var mainWindow = Application.Current.MainWindow;

            var mainGrid = mainWindow.Content as Grid;
            Border? hoverSuppressor = null;
            if (mainGrid != null)
            {
                hoverSuppressor = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                    IsHitTestVisible = false
                };
                Grid.SetRowSpan(hoverSuppressor, 100);
                Grid.SetColumnSpan(hoverSuppressor, 100);
                Panel.SetZIndex(hoverSuppressor, 1000);
                mainGrid.Children.Add(hoverSuppressor);
            }

            try
            {
                var dialog = new VariantPickerDialog { Owner = mainWindow };
                // Step-by-step mode applies only in the legacy flow and never when editing;
                // hasMoreSteps tells the picker that a wizard follows.
                var viewModel = new VariantPickerDialogViewModel(
                    productDetail,
                    () => dialog.DialogResult = true,
                    stepByStep: UseLegacySalesFlow && editing == null,
                    hasMoreSteps: hasMoreSteps);

                // Editing preselects the line's variant and its quantity, raised to at least 1.
                if (editing?.VariantId is { } editingVariantId)
                {
                    viewModel.Preselect(editingVariantId);
                    viewModel.Quantity = Math.Max(1, editing.Quantity);
                }

                dialog.DataContext = viewModel;

                // The quantity is returned only when the picker shows a quantity field; otherwise
                // it is 1.
                return dialog.ShowDialog() == true && viewModel.Result != null
                    ? (viewModel.Result, viewModel.ShowQuantity ? viewModel.Quantity : 1)
                    : null;
            }
            finally
            {
                if (hoverSuppressor != null && mainGrid != null)
                {
                    mainGrid.Children.Remove(hoverSuppressor);
                }
            }
        }

        /// <summary>
        /// Only results without addons or packagings can merge. The existing line must match
        /// product, recipe variation, grid variant and takeaway flag, be mergeable, and carry no
        /// addons or packagings itself. Two plain dine-in picks of one variation become one line of
        /// 2, while a takeaway pick starts its own line.
        /// </summary>
        private void AddWizardResultToCart(ProductWizardResult wizardResult)
        {
            var hasAddons = wizardResult.SelectedAddons.Any();
            var hasPackagings = wizardResult.SelectedPackagings.Any();

            if (!hasAddons && !hasPackagings)
            {
                // Produto simples sem customizações — mescla com item existente (mesma variação)
                var existing = CartViewModel.Items.FirstOrDefault(item =>
                    TableOrderIntake.IsMergeable(item) &&
                    item.ProductId == wizardResult.Product.Id &&
                    item.VariationId == wizardResult.SelectedVariation?.Id &&
                    // a variação da grade também precisa casar
                    item.VariantId == wizardResult.SelectedVariant?.Id &&
                    // para viagem e no local não se mesclam
                    item.IsTakeaway == wizardResult.IsTakeaway &&
                    !item.SelectedAddons.Any() &&
                    !item.SelectedPackagingIds.Any());

                if (existing != null)
                {
                    // The increment command runs once per unit of the wizard quantity.
                    for (int i = 0; i < wizardResult.Quantity; i++)
                        CartViewModel.IncrementQuantityCommand.Execute(existing);
                    return;
                }
            }

            // Customized or unmatched results always add a new line with the wizard quantity.
            CartViewModel.Items.Add(CartItemDto.FromProductWizardResult(wizardResult, wizardResult.Quantity));
        }

        /// <summary>
        /// Copies register state from the session and recomputes the exit options before building
        /// the status text.
        /// </summary>
        private void LoadCashRegisterInfo()
        {
            StoreName = _sessionService.StoreName ?? string.Empty;
            HasCashRegisterOpen = _sessionService.HasActiveCashRegister();
            IsCashRegisterOwner = _sessionService.IsCashRegisterOwner;
            RefreshCashRegisterExitOptions();

            if (HasCashRegisterOpen)
            {
                // Takes the first eight characters of the Guid's default text, which are its first
                // eight hex digits, followed by an ellipsis and the cashier name.
                var cashRegisterShortId = _sessionService.CashRegisterId?.ToString().Substring(0, 8);
                CashRegisterInfo = $"Caixa: {cashRegisterShortId}... | {_sessionService.CashierName}";
            }
            else
            {
                CashRegisterInfo = "Caixa não aberto";
            }
        }

        /// <summary>
        /// Exactly one option is true in each state. No register allows opening. An owner allowed
        /// to close gets close. An owner not allowed to close gets close with leader PIN. A
        /// non-owner gets detach.
        /// </summary>
        private void RefreshCashRegisterExitOptions()
        {
            var ownerCanClose = IsCashRegisterOwner && _sessionService.CanCloseActiveCashRegister();

            CanOpenCashRegister = !HasCashRegisterOpen;
            CanCloseCashRegister = HasCashRegisterOpen && ownerCanClose;
            CanDetachCashRegister = HasCashRegisterOpen && !IsCashRegisterOwner;
            CanCloseWithLeaderPin = HasCashRegisterOpen && IsCashRegisterOwner && !ownerCanClose;
        }

        /// <summary>
        /// Payment needs a non-empty cart and an open register. A tab left from an ended register
        /// must first be confirmed for charging here; declining keeps it retained.
        /// </summary>
        private void HandleProceedToPayment()
        {
            if (!CartViewModel.Items.Any())
            {
                MessageBox.Show("Carrinho vazio. Adicione produtos antes de prosseguir.", "Carrinho Vazio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!HasCashRegisterOpen)
            {
                MessageBox.Show("É necessário abrir o caixa antes de realizar vendas.", "Caixa Não Aberto", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TabRetention.CanCharge(TabManager.ActiveTab) &&
                TabManager.ActiveTab is { } retainedTab)
            {
                if (MessageBox.Show(
                        $"A comanda {retainedTab.DisplayName} ficou aberta de um caixa encerrado. Cobrar neste caixa?",
                        "Comanda de caixa encerrado",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                TabManager.ChargeRetainedTab(retainedTab);
            }

            // The payment view gets a copy of the cart items and the cart total, plus the tab's
            // delivery fee (zero if none), its customer order and table sale. It also gets the
            // store-credit service when one is registered.
            PaymentViewModel = new PaymentViewModel(_orderService, _sessionService, _productCacheRepository, _paymentMethodCacheRepository, _printService, CartViewModel.Items.ToList(), CartViewModel.Total, TabManager.ActiveTab?.DeliveryFee ?? 0m, TabManager.ActiveTab?.CustomerOrderId, TabManager.ActiveTab?.TableSale, _serviceProvider.GetService<IStoreCreditService>());
            PaymentViewModel.PaymentCompleted += (s, e) =>
            {
                // Table sale, order id and kitchen report are taken before
                // CloseActiveTabAfterPayment runs, while the paid tab is still active.
                var paidTableSale = TabManager.ActiveTab?.TableSale;
                var orderId = (s as PaymentViewModel)?.CreatedOrderId;
                ReportSaleToKitchen(
                    TabManager.ActiveTab,
                    (s as PaymentViewModel)?.CartItems,
                    orderId);
                IsPaymentViewVisible = false;
                PaymentViewModel = null;
                TabManager.CloseActiveTabAfterPayment();

                if (paidTableSale != null && orderId.HasValue)
                {
                    // Recording the bill against the table starts without waiting.
                    TableTabsViewModel?.RecordBillAsync(paidTableSale, orderId.Value);
                }
            };
            IsPaymentViewVisible = true;
        }

        /// <summary>
        /// Venda de balcão paga vai ao painel da cozinha (KDS) quando a loja tem o módulo; mesa e
        /// pedido de cliente já chegaram à cozinha pelo cardápio. O serviço envia em segundo plano.
        /// </summary>
        private void ReportSaleToKitchen(SaleTab? tab, List<CartItemDto>? items, Guid? orderId)
        {
            // Skips when the module is off, the tab is a table sale or customer order, or there is
            // no order id, no items or no store. A missing kitchen service also skips.
            if (!IsKitchenDisplayAvailable || tab?.TableSale != null || tab?.CustomerOrderId != null
                || orderId is not { } id || items is not { Count: > 0 } || _sessionService.StoreId is not { } storeId)
            {
                return;
            }

            // Details list the variation text when present, then addon chips, then combo chips.
            // The number falls back to the first eight characters of the order id in upper case
            // when there is no tab name.
            _serviceProvider.GetService<IKitchenDisplayService>()?.ReportCounterSale(storeId, new Core.Models.Kitchen.CounterKitchenTicketRequest
            {
                OrderId = id,
                Number = tab?.DisplayName ?? id.ToString()[..8].ToUpper(),
                PosTerminalId = _sessionService.PosTerminalId,
                OccurredAt = DateTime.UtcNow,
                Items = items.Select(ci => new Core.Models.Kitchen.CounterKitchenItemRequest
                {
                    Name = ci.ProductName,
                    Quantity = ci.Quantity,
                    Details = [.. ci.VariationText is { Length: > 0 } v ? [v] : Array.Empty<string>(), .. ci.AddonChips.Select(c => c.Text), .. ci.ComboChips.Select(c => c.Text)],
                    Takeaway = ci.IsTakeaway
                }).ToList()
            });
        }

        public void NavigateBackFromPayment()
        {
            // Tells the payment view model to abandon the checkout before the view and its model
            // are dropped.
            PaymentViewModel?.Abandon();
            IsPaymentViewVisible = false;
            PaymentViewModel = null;
        }

        /// <summary>
        /// Views that hold resources close through their own back methods, which dispose scopes,
        /// unhook events or stop the kitchen display. The delivery queue, menu availability and
        /// table tabs only lose their flag, since their view models are created once in the
        /// constructor. The payment view is not touched here.
        /// </summary>
        private void CloseAllFullScreenViews()
        {
            if (IsDeliverySalesHistoryVisible) NavigateBackFromDeliverySalesHistory();
            if (IsSalesHistoryVisible) NavigateBackFromSalesHistory();
            if (IsEventLogVisible) NavigateBackFromEventLog();
            if (IsPrinterSetupVisible) NavigateBackFromPrinterSetup();
            if (IsLeaderAreaVisible) NavigateBackFromLeaderArea();
            if (IsRecipeBookVisible) NavigateBackFromRecipeBook();
            IsDeliveryQueueVisible = false;
            IsMenuAvailabilityVisible = false;
            IsTableTabsVisible = false;
            if (IsKitchenDisplayVisible) NavigateBackFromKitchenDisplay();
        }

        public void NavigateToSales()
        {
            CloseAllFullScreenViews();
        }

        /// <summary>
        /// Each visit creates a fresh DI scope for the scoped repositories and disposes the
        /// previous one; the other services come from the root provider.
        /// </summary>
        public async Task NavigateToSalesHistoryAsync()
        {
            CloseAllFullScreenViews();
            _salesHistoryScope?.Dispose();
            _salesHistoryScope = _serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();

            SalesHistoryViewModel = new Features.History.SalesHistoryViewModel(
                _salesHistoryScope.ServiceProvider.GetRequiredService<ILocalEventRepository>(),
                _sessionService,
                _permissionService,
                _orderService,
                _salesHistoryScope.ServiceProvider.GetRequiredService<IFiscalDocumentCacheRepository>(),
                _salesHistoryScope.ServiceProvider.GetRequiredService<IProductCacheRepository>(),
                _printService,
                _serviceProvider.GetService<IStoreCreditService>());
            IsSalesHistoryVisible = true;

            // The flag is set before loading, so the view appears at once and fills in when
            // LoadSalesAsync finishes.
            await SalesHistoryViewModel.LoadSalesAsync();
        }

        public void NavigateBackFromSalesHistory()
        {
            IsSalesHistoryVisible = false;
            SalesHistoryViewModel = null;
            _salesHistoryScope?.Dispose();
            _salesHistoryScope = null;
        }

        public async Task NavigateToDeliverySalesHistoryAsync()
        {
            if (!IsDeliveryFeatureAvailable)
            {
                return;
            }

            CloseAllFullScreenViews();
            // Resolved anew on every visit, without a scope.
            DeliverySalesHistoryViewModel = _serviceProvider.GetRequiredService<Brilalin.LordaZo.Features.History.DeliverySalesHistoryViewModel>();
            IsDeliverySalesHistoryVisible = true;
            await DeliverySalesHistoryViewModel.LoadAsync();
        }

        public void NavigateBackFromDeliverySalesHistory()
        {
            IsDeliverySalesHistoryVisible = false;
            DeliverySalesHistoryViewModel = null;
        }

        /// <summary>
        /// Scopes that own the scoped repositories of the sales history and event log views; each
        /// is disposed when its view closes or is reopened.
        /// </summary>
        private IServiceScope? _salesHistoryScope;
        private IServiceScope? _eventLogScope;

        public async Task NavigateToEventLogAsync()
        {
            // Requires the EventLog permission; only the local event repository comes from the new
            // scope.
            if (!_permissionService.HasAccess(PermissionFeature.EventLog))
            {
                MessageBox.Show("Acesso restrito. Apenas Líder ou superior.", "Acesso Negado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CloseAllFullScreenViews();
            _eventLogScope?.Dispose();
            _eventLogScope = _serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();

            EventLogViewModel = new Features.History.EventLogViewModel(
                _eventLogScope.ServiceProvider.GetRequiredService<ILocalEventRepository>(),
                _serviceProvider.GetRequiredService<ApiClient>(),
                _serviceProvider.GetRequiredService<TokenStorage>(),
                _serviceProvider.GetRequiredService<ISessionService>(),
                _serviceProvider.GetRequiredService<IPrintService>());
            IsEventLogVisible = true;
            await EventLogViewModel.LoadEventsAsync();
        }

        public void NavigateBackFromEventLog()
        {
            IsEventLogVisible = false;
            EventLogViewModel = null;
            _eventLogScope?.Dispose();
            _eventLogScope = null;
        }

        public void NavigateToPrinterSetup()
        {
            if (!_permissionService.HasAccess(PermissionFeature.PrinterSetup))
            {
                MessageBox.Show("Acesso restrito. Apenas Líder ou superior.", "Acesso Negado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CloseAllFullScreenViews();
            // A fresh printer setup view model on each visit, built from root services.
            var sessionService = _serviceProvider.GetRequiredService<ISessionService>();
            var printService = _serviceProvider.GetRequiredService<IPrintService>();
            var charsetStorage = _serviceProvider.GetRequiredService<PrinterCharsetStorage>();
            PrinterSetupViewModel = new Features.Settings.PrinterSetupViewModel(sessionService, printService, charsetStorage);
            IsPrinterSetupVisible = true;
        }

        public async Task NavigateToLeaderArea()
        {
            // Without the LeaderArea permission, a valid leader PIN grants entry for this visit
            // only; the prompt uses the dialog's default texts.
            if (!_permissionService.HasAccess(PermissionFeature.LeaderArea))
            {
                if (await AskLeaderPinAsync() == null) return;
            }

            CloseAllFullScreenViews();
            LeaderAreaViewModel = _serviceProvider.GetRequiredService<Features.Admin.LeaderAreaViewModel>();
            IsLeaderAreaVisible = true;
        }

        public void NavigateBackFromLeaderArea()
        {
            IsLeaderAreaVisible = false;
            LeaderAreaViewModel = null;
            // Pode ter migrado o flow do terminal
            OnPropertyChanged(nameof(UseLegacySalesFlow));
        }

        public async Task NavigateToRecipeBookAsync()
        {
            // Returns if already showing. The book prefers local data when the last server check
            // failed. Its back and add-to-cart handlers are removed again in
            // NavigateBackFromRecipeBook.
            if (IsRecipeBookVisible) return;

            CloseAllFullScreenViews();
            var vm = _serviceProvider.GetRequiredService<Features.Recipes.RecipeBookViewModel>();
            vm.PreferLocalData = !IsServerOnline;
            vm.BackToSalesRequested += OnRecipeBookBackToSales;
            vm.AddToCartRequested += OnRecipeBookAddToCart;
            RecipeBookViewModel = vm;
            IsRecipeBookVisible = true;
            await vm.LoadAsync();
        }

        public void NavigateBackFromRecipeBook()
        {
            if (RecipeBookViewModel is { } vm)
            {
                vm.BackToSalesRequested -= OnRecipeBookBackToSales;
                vm.AddToCartRequested -= OnRecipeBookAddToCart;
            }

            IsRecipeBookVisible = false;
            RecipeBookViewModel = null;
        }

        private void OnRecipeBookBackToSales(object? sender, EventArgs e) => NavigateBackFromRecipeBook();

        public void NavigateToTableTabs()
        {
            // Requires the table module; the refresh command starts but is not awaited.
            if (!IsTableOrderingAvailable) return;
            if (IsTableTabsVisible) return;

            CloseAllFullScreenViews();
            IsTableTabsVisible = true;
            TableTabsViewModel?.RefreshCommand.ExecuteAsync(null);
        }

        public void NavigateBackFromTableTabs()
        {
            IsTableTabsVisible = false;
        }

        private async Task HandleTableBillRequestedAsync(Brilalin.LordaZo.Core.Models.TableOrdering.TableTabDto tab)
        {
            // Builds a sales tab from a table's bill, and needs an open register. An empty build
            // explains whether items were missing from the catalog or the bill had no orders. Any
            // missing item blocks the charge entirely rather than billing part of the table.
            if (!HasCashRegisterOpen || TableTabsViewModel == null)
            {
                MessageBox.Show("É necessário abrir o caixa antes de cobrar uma mesa.", "Caixa Não Aberto",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = await TableTabsViewModel.BuildCartAsync(tab);
            if (result.Items.Count == 0)
            {
                var emptyMessage = result.Missing.Count > 0
                    ? "Nenhum item da conta foi encontrado no catálogo deste terminal. Sincronize e tente de novo.\n\n" + string.Join("\n", result.Missing)
                    : "A conta não tem pedidos para cobrar.";

                MessageBox.Show(emptyMessage, $"Mesa {tab.TableNumber}", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (result.Missing.Count > 0)
            {
                MessageBox.Show("Estes itens não foram encontrados no catálogo deste terminal. Sincronize e tente de novo:\n\n" + string.Join("\n", result.Missing),
                    $"Mesa {tab.TableNumber}", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Conferência contra o total da conta da mesa: evita cobrar preço
            // diferente por catálogo desatualizado. Só aviso — quem decide é
            // o operador.
            if (TableOrderIntake.TotalDiffersFromTab(result, tab.Orders))
            {
                var proceed = MessageBox.Show(
                    "O total montado com os preços deste terminal é diferente do total da conta da mesa. Sincronize para atualizar os preços, ou cobre assim mesmo.\n\nCobrar assim mesmo?",
                    $"Mesa {tab.TableNumber}", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (proceed != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // OpenTableTab returns null when TabManagerViewModel.MaxTabs tabs are already open; on
            // success the sales screen is shown.
            if (TabManager.OpenTableTab(tab.TabId, tab.TableNumber, result.OrderIds, result.Items) == null)
            {
                MessageBox.Show($"Limite de {TabManagerViewModel.MaxTabs} comandas abertas. Feche uma comanda para cobrar a mesa.",
                    $"Mesa {tab.TableNumber}", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            NavigateToSales();
        }

        private async Task HandleTableCancelRequestedAsync(Brilalin.LordaZo.Core.Models.TableOrdering.TableTabDto tab)
        {
            // Needs a confirmed reason dialog, then a leader PIN when the current role requires
            // one. CancelTabAsync returns an error text or null; on success a local tab linked to
            // the table is closed without payment.
            if (TableTabsViewModel == null) return;

            var dialog = new Features.TableOrdering.CancelTableTabDialog(tab.TableNumber);
            if (Application.Current?.MainWindow is { IsVisible: true } main)
                dialog.Owner = main;

            if (dialog.ShowDialog() != true) return;

            string? leaderPin = null;
            if (TableOrderIntake.CancelRequiresLeaderPin(_sessionService.CurrentRole))
            {
                leaderPin = await AskLeaderPinAsync("PIN do líder",
                    $"Cancelar a conta da Mesa {tab.TableNumber} exige o PIN do líder da loja.");
                if (leaderPin == null) return;
            }

            var error = await TableTabsViewModel.CancelTabAsync(tab.TabId, dialog.Reason, leaderPin);
            if (error != null)
            {
                MessageBox.Show(error, $"Mesa {tab.TableNumber}", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var linkedTab = TabManager.Tabs.FirstOrDefault(t => t.TableTabId == tab.TabId);
            if (linkedTab != null)
            {
                // fecha a comanda local sem exigir pagamento
                TabManager.CloseTab(linkedTab);
            }
        }

        public void NavigateToKitchenDisplay()
        {
            // Start on entering and Stop on leaving keep the kitchen display running only while it
            // is visible.
            if (!IsKitchenDisplayAvailable) return;
            if (IsKitchenDisplayVisible) return;

            CloseAllFullScreenViews();
            IsKitchenDisplayVisible = true;
            KitchenDisplayViewModel?.Start();
        }

        public void NavigateBackFromKitchenDisplay()
        {
            KitchenDisplayViewModel?.Stop();
            IsKitchenDisplayVisible = false;
        }

        public void NavigateToDeliveryQueue()
        {
            if (!IsDeliveryFeatureAvailable)
            {
                return;
            }

            if (IsDeliveryQueueVisible) return;

            CloseAllFullScreenViews();
            IsDeliveryQueueVisible = true;
        }

        public void NavigateBackFromDeliveryQueue()
        {
            IsDeliveryQueueVisible = false;
        }

        public void NavigateToMenuAvailability()
        {
            if (IsMenuAvailabilityVisible) return;

            CloseAllFullScreenViews();
            IsMenuAvailabilityVisible = true;
        }

        public void NavigateBackFromMenuAvailability()
        {
            // Leaving menu availability returns to the delivery queue, where it was opened from.
            IsMenuAvailabilityVisible = false;
            IsDeliveryQueueVisible = true;
        }

        private void OnDeliveryOrderAccepted(object? sender, Features.Delivery.DeliveryOrderAcceptedEventArgs e)
        {
            // An accepted order closes the queue view and returns to the sales screen.
            NavigateBackFromDeliveryQueue();
        }

        private async void OnRecipeBookAddToCart(object? sender, System.Guid productId)
        {
            await HandleAddFromRecipeBookAsync(productId);
        }

        private async Task HandleAddFromRecipeBookAsync(System.Guid productId)
        {
            // The product must be cached locally. The recipe book closes before selection so
            // dialogs open over the sales screen. A ProductDto built from the cache record then
            // enters the normal selection flow, which reloads its details by id.
            var localProduct = await _productCacheRepository.GetProductByIdAsync(productId.ToString());

            if (localProduct == null)
            {
                MessageBox.Show(
                    "Este produto ainda não foi sincronizado neste terminal e não pode ser vendido agora.\n\nSincronize e tente novamente.",
                    "Adicionar ao carrinho",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            NavigateBackFromRecipeBook();

            var productDto = new ProductDto
            {
                Id = productId,
                Name = localProduct.Name,
                Sku = localProduct.Sku,
                PriceAmount = localProduct.BasePrice,
                PriceCurrency = localProduct.Currency,
                ProductType = localProduct.ProductType,
                IsActive = localProduct.IsActive,
                ImageCachePath = localProduct.ImageCachePath
            };

            await HandleProductSelectionAsync(productDto);
        }

        private async Task HandleViewRecipeAsync(CartItemDto item)
        {
            try
            {
                // Cache first. Without a cached recipe and with the server reachable, it fetches
                // and waits. With a cache it shows that and refreshes in the background when
                // online. Offline, only the cache is used.
                if (_sessionService.StoreId is not { } storeId) return;

                var recipeBook = _serviceProvider.GetRequiredService<IRecipeBookService>();

                // Usa a receita em cache; sem cache e com servidor à mão,
                // busca uma vez.
                var recipe = await recipeBook.GetCachedRecipeDetailAsync(storeId, item.ProductId);
                if (recipe == null && IsServerOnline)
                {
                    recipe = await recipeBook.RefreshRecipeDetailAsync(storeId, item.ProductId);
                }
                else if (recipe != null && IsServerOnline)
                {
                    // tem cache: atualiza no fundo, sem esperar
                    _ = recipeBook.RefreshRecipeDetailAsync(storeId, item.ProductId);
                }

                if (recipe == null)
                {
                    MessageBox.Show("Não foi possível carregar a receita deste item.", "Ver receita",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // As escolhas desta linha vão no topo da receita
                recipe = recipe.WithOrderChoices(BuildOrderChoices(item));

                var dialog = new Features.Recipes.RecipeDialog { Owner = Application.Current.MainWindow };
                // Subtitle example: tab name, then 2 × R$ 12,50, then the recipe status label. The
                // tab name falls back to Comanda when no tab is active.
                dialog.Load(recipe, $"{TabManager.ActiveTab?.DisplayName ?? "Comanda"} · {item.Quantity} × R$ {item.UnitPrice:N2} · {recipe.StatusLabel}", canOpenInBook: true);

                // Asking to open in the book navigates there after the dialog closes.
                if (dialog.ShowDialog() == true && dialog.OpenInBookRequested)
                {
                    await NavigateToRecipeBookAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao abrir a receita:\n\n{ex.Message}", "Ver receita",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Escolhas desta linha da comanda para mostrar no topo da receita —
        /// variação, adicionais, combo e a embalagem.
        /// </summary>
        private static List<Core.Models.Recipes.RecipeChoiceChip> BuildOrderChoices(CartItemDto item)
        {
            var chips = new List<Core.Models.Recipes.RecipeChoiceChip>();

            if (!string.IsNullOrWhiteSpace(item.VariationText))
                chips.Add(new Core.Models.Recipes.RecipeChoiceChip(item.VariationText, true));

            // Addon quantities above one get a multiplier, so two units show as the name followed
            // by ×2; a single unit shows just the name. Variation and packaging chips pass true,
            // addon and combo chips false.
            foreach (var a in item.SelectedAddons)
            {
                var label = a.Quantity > 1 ? $"{a.Addon.AddonProductName} ×{a.Quantity}" : a.Addon.AddonProductName;
                chips.Add(new Core.Models.Recipes.RecipeChoiceChip(label, false));
            }

            foreach (var c in item.ComboComponents)
                chips.Add(new Core.Models.Recipes.RecipeChoiceChip(c.Summary, false));

            if (!string.IsNullOrWhiteSpace(item.PackChipText))
                chips.Add(new Core.Models.Recipes.RecipeChoiceChip(item.PackChipText, true));

            return chips;
        }

        public void NavigateBackFromPrinterSetup()
        {
            IsPrinterSetupVisible = false;
            PrinterSetupViewModel = null;
        }

        public void OpenAdminPanel()
        {
            // Uses the EventLog permission as its gate and shows the admin panel modally over the
            // main window.
            if (!_permissionService.HasAccess(PermissionFeature.EventLog))
            {
                MessageBox.Show("Acesso restrito. Apenas Líder ou superior.", "Acesso Negado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dialog = _serviceProvider.GetRequiredService<Features.Admin.AdminPanelDialog>();
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        private void StartTimeUpdater()
        {
            // Every tick refreshes the clock, and every tenth tick runs the connectivity check,
            // about every ten seconds. One check also runs right away, so the indicators do not
            // wait for the first cycle.
            var tickCount = 0;
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            timer.Tick += async (s, e) =>
            {
                CurrentTime = DateTime.Now.ToString("HH:mm");

                tickCount++;
                if (tickCount >= 10)
                {
                    tickCount = 0;
                    await CheckConnectivityAsync();
                }
            };
            timer.Start();

            _ = CheckConnectivityAsync();
        }

        private async Task CheckConnectivityAsync()
        {
            // Two stages: an internet probe with a five-second timeout, where any exception counts
            // as offline, then a server ping only when the internet is up. With no internet the
            // server is marked offline without a ping.
            var isOnline = false;

            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // A new HttpClient per probe, disposed by the using declaration.
                using var httpClient = new HttpClient();
                var response = await httpClient.GetAsync("https://clients3.google.com/generate_204", cts.Token);
                isOnline = response.IsSuccessStatusCode;
            }
            catch
            {
                isOnline = false;
            }

            UpdateConnectivityState(isOnline);

            if (isOnline)
            {
                var apiClient = _serviceProvider.GetRequiredService<Brilalin.LordaZo.Infrastructure.ApiClient>();
                var serverReachable = await apiClient.PingServerAsync(TimeSpan.FromSeconds(5));
                UpdateServerConnectivityState(serverReachable);
            }
            else
            {
                UpdateServerConnectivityState(false);
            }
        }

        private void UpdateConnectivityState(bool online)
        {
            // Each update assigns a new brush, one for online and another for offline, together
            // with the status text.
            IsOnline = online;
            ConnectionIndicatorBrush = online
                ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
                : new SolidColorBrush(Color.FromRgb(244, 67, 54));
            ConnectionStatusText = online ? "Conectado a internet" : "Sem conexão a internet";
        }

        private void UpdateServerConnectivityState(bool online)
        {
            IsServerOnline = online;
            ServerConnectionIndicatorBrush = online
                ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
                : new SolidColorBrush(Color.FromRgb(244, 67, 54));
            ServerConnectionStatusText = online ? "Conectado ao servidor" : "Sem conexão com o servidor";
        }

        [RelayCommand]
        private void ToggleConnectionStatus()
        {
            // Shows the status popup for three seconds. Showing starts a fresh timer, the tick
            // stops that timer so it fires once, and hiding by hand stops any pending timer.
            IsConnectionStatusVisible = !IsConnectionStatusVisible;

            if (IsConnectionStatusVisible)
            {
                _connectionStatusTimer?.Stop();
                _connectionStatusTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _connectionStatusTimer.Tick += (s, e) =>
                {
                    _connectionStatusTimer?.Stop();
                    IsConnectionStatusVisible = false;
                };
                _connectionStatusTimer.Start();
            }
            else
            {
                _connectionStatusTimer?.Stop();
            }
        }

        [RelayCommand]
        private void ToggleServerConnectionStatus()
        {
            // Same three-second popup logic for the server status, with its own timer.
            IsServerConnectionStatusVisible = !IsServerConnectionStatusVisible;

            if (IsServerConnectionStatusVisible)
            {
                _serverConnectionStatusTimer?.Stop();
                _serverConnectionStatusTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _serverConnectionStatusTimer.Tick += (s, e) =>
                {
                    _serverConnectionStatusTimer?.Stop();
                    IsServerConnectionStatusVisible = false;
                };
                _serverConnectionStatusTimer.Start();
            }
            else
            {
                _serverConnectionStatusTimer?.Stop();
            }
        }

        private System.Windows.Threading.DispatcherTimer? _connectionStatusTimer;
        private System.Windows.Threading.DispatcherTimer? _serverConnectionStatusTimer;

        private async Task LoadLastSyncTimeAsync()
        {
            // Reads the per-store checkpoint keyed LastBackendSync_ plus the store id through a
            // short-lived scope. Without a store id the label keeps its current text.
            if (_sessionService.StoreId is not { } storeId)
                return;

            using var scope = _serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            var checkpoint = await repository.GetSyncCheckpointAsync($"LastBackendSync_{storeId}");

            LastSyncDisplay = checkpoint != null
                ? FormatSyncTime(checkpoint.LastSyncTimestamp)
                : "Nunca";
        }

        private static string FormatSyncTime(DateTime timestamp)
        {
            // Treats the stored timestamp as UTC whatever its Kind and converts it to local time.
            // The same day shows HH:mm, the day before shows ontem plus HH:mm, and anything older
            // shows day/month and time.
            var localTime = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc).ToLocalTime();
            var now = DateTime.Now;

            if (localTime.Date == now.Date)
                return localTime.ToString("HH:mm");
            if (localTime.Date == now.Date.AddDays(-1))
                return $"ontem {localTime:HH:mm}";

            return localTime.ToString("dd/MM HH:mm");
        }

        public async Task TriggerManualSyncAsync()
        {
            // Skips while another sync runs. A missing store id is passed as Guid.Empty, and
            // progress callbacks feed the shared panel.
            if (IsSyncing)
            {
                return;
            }

            try
            {
                IsSyncing = true;

                SyncProgress.Show("Sincronizando com o servidor...");

                var progress = new Progress<Brilalin.LordaZo.Core.Models.Sync.SyncProgress>(
                    SyncProgress.Apply);

                var result = await _syncService.FullSyncAsync(_sessionService.StoreId ?? Guid.Empty, _sessionService.CashRegisterId, progress);

                if (result.Success)
                {
                    await SalesViewModel.LoadDataAsync();
                    await LoadLastSyncTimeAsync();

                    // A short pause keeps the final progress state visible before the panel hides.
                    await Task.Delay(600);
                    SyncProgress.Hide();

                    // PushFailed: a sync trouxe dados, mas os eventos deste
                    // terminal não subiram — avisa em vez de um OK silencioso
                    MessageBox.Show(
                        result.PushFailed
                            ? "Dados atualizados, mas há eventos deste terminal que ainda não subiram para o servidor. Eles serão reenviados automaticamente."
                            : "Sincronização concluída com sucesso!",
                        "Sincronização",
                        MessageBoxButton.OK,
                        result.PushFailed ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                else
                {
                    SyncProgress.Hide();
                    MessageBox.Show($"Erro ao sincronizar: {result.ErrorMessage}", "Erro de Sincronização",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                SyncProgress.Hide();
                MessageBox.Show($"Erro inesperado ao sincronizar: {ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
            }
        }

        public async Task EnsureInitialSyncAsync()
        {
            // Runs a full sync only when the store has no active products cached; the check
            // happens before IsSyncing is set. Failures show no dialog here, and an unsuccessful
            // result keeps the panel up for 2.5 seconds before it hides.
            if (IsSyncing)
            {
                return;
            }

            try
            {
                if (_sessionService.StoreId is not { } storeId || storeId == Guid.Empty)
                {
                    return;
                }

                var existingProducts = await _productCacheRepository.GetActiveProductsByStoreAsync(storeId.ToString());
                if (existingProducts.Count > 0)
                {
                    return;
                }

                IsSyncing = true;
                SyncProgress.Show("Baixando dados da loja pela primeira vez...");

                var progress = new Progress<Brilalin.LordaZo.Core.Models.Sync.SyncProgress>(
                    SyncProgress.Apply);

                var result = await _syncService.FullSyncAsync(storeId, _sessionService.CashRegisterId, progress);

                if (result.Success)
                {
                    await SalesViewModel.LoadDataAsync();
                    await LoadLastSyncTimeAsync();
                    await Task.Delay(600);
                }
                else
                {
                    await Task.Delay(2500);
                }
            }
            catch (Exception)
            {
                // manual sync remains available if startup sync fails
            }
            finally
            {
                SyncProgress.Hide();
                IsSyncing = false;
            }
        }

  
        public async Task TriggerHardSyncAsync()
        {
            // Uses HardSyncAsync instead of a full sync; on success it also invalidates the recipe
            // book service so recipes reload.
            if (IsSyncing)
                return;

            try
            {
                IsSyncing = true;

                SyncProgress.Show("Sincronização completa em andamento...");

                var progress = new Progress<Brilalin.LordaZo.Core.Models.Sync.SyncProgress>(SyncProgress.Apply);

                var result = await _syncService.HardSyncAsync(_sessionService.StoreId ?? Guid.Empty, progress);

                if (result.Success)
                {
                    await SalesViewModel.LoadDataAsync();
                    _serviceProvider.GetRequiredService<Core.Services.Interfaces.IRecipeBookService>().Invalidate();
                    await LoadLastSyncTimeAsync();

                    await Task.Delay(600);
                    SyncProgress.Hide();

                    MessageBox.Show(
                        $"Sincronização completa realizada com sucesso!\n\n" +
                        $"• Cache local limpo\n" +
                        $"• Dados recarregados do servidor\n" +
                        $"• Eventos não sincronizados preservados",
                        "Sincronização Completa",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    SyncProgress.Hide();
                    MessageBox.Show($"Erro ao realizar sincronização completa:\n\n{result.ErrorMessage}",
                        "Erro de Sincronização", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                SyncProgress.Hide();
                MessageBox.Show($"Erro inesperado ao realizar sincronização completa:\n\n{ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
            }
        }

        public void AttachScanner(Window window)
        {
            // Binds the scanner watcher to a window; DetachScanner releases it.
            _scannerWatcher.Attach(window);
        }

        public void DetachScanner()
        {
            _scannerWatcher.Detach();
        }

        private async Task HandleBarcodeScannedAsync(string code)
        {
            // Resolves a scanned code through the local barcode table, then the cached product,
            // and rejects unknown or inactive products with a scan failure. When direct add is
            // off, the product name goes to the search box instead.
            try
            {
                if (_sessionService.StoreId is not { } storeId)
                {
                    return;
                }

                var barcode = await _productCacheRepository.FindBarcodeAsync(code, storeId.ToString());
                if (barcode == null)
                {
                    ReportScanFailure(code, $"Produto não cadastrado — código {code}");
                    return;
                }

                var localProduct = await _productCacheRepository.GetProductByIdAsync(barcode.ProductId);
                if (localProduct == null)
                {
                    ReportScanFailure(code, $"Produto não cadastrado — código {code}");
                    return;
                }

                if (!localProduct.IsActive)
                {
                    ReportScanFailure(code, $"{localProduct.Name} está inativo e não pode ser vendido");
                    return;
                }

                // Sem adicionar direto ao carrinho, o produto lido vai para a busca.
                if (!_sessionService.ScannerPreferences.AddDirectlyToCart)
                {
                    SalesViewModel.SearchText = localProduct.Name;
                    return;
                }

                // Produto por variação: o código lido resolve a variação sem
                // abrir o seletor.
                var detail = localProduct.GetProductDetails();
                if (detail is { HasVariantGrid: true })
                {
                    // VariantScan.Resolve may return null, in which case SellVariant opens the
                    // picker.
                    var variant = Core.Variants.VariantScan.Resolve(detail, barcode, code);
                    SellVariant(detail, variant);
                    return;
                }

                // Variação definida no código de barras: vai direto para o
                // carrinho, sem pergunta.
                if (detail != null && !string.IsNullOrWhiteSpace(barcode.VariationId) &&
                    !detail.HasAddons && !detail.HasPackagings)
                {
                    // A preset variation applies only to products without addons or packagings. If
                    // the barcode's variation id is no longer among the recipe variations, the
                    // scan falls through to the normal selection flow.
                    var presetVariation = detail.RecipeVariations
                        .FirstOrDefault(v => v.Id.ToString() == barcode.VariationId);
                    if (presetVariation != null)
                    {
                        // The confirmed result has no addons or packagings, so
                        // AddWizardResultToCart can merge it into a matching plain line.
                        AddWizardResultToCart(ProductWizardResult.CreateConfirmed(
                            detail, presetVariation, new List<SelectedAddonItem>(),
                            new List<ProductPackagingDto>(), isTakeaway: false, variant: null));
                        return;
                    }
                }

                // Prefers the product already loaded in the sales grid and otherwise asks the
                // product service. A product id that is not a valid Guid throws and ends in the
                // generic failure message.
                var product = SalesViewModel.Products.FirstOrDefault(p => p.Id.ToString() == localProduct.ProductId)
                              ?? await _productService.GetProductByIdAsync(storeId, Guid.Parse(localProduct.ProductId));

                if (product == null)
                {
                    ReportScanFailure(code, $"Produto não cadastrado — código {code}");
                    return;
                }

                // From here a scan behaves the same as tapping the product.
                await HandleProductSelectionAsync(product);
            }
            catch (Exception)
            {
                ReportScanFailure(code, "Não foi possível ler o código. Tente de novo.");
            }
        }

        /// <summary>
        /// Falha de leitura: som (se configurado) + mensagem de status na tela de venda.
        /// </summary>
        private void ReportScanFailure(string code, string message)
        {
            if (_sessionService.ScannerPreferences.BeepOnNotFound)
            {
                SystemSounds.Exclamation.Play();
            }

            // Clears the search box so the next scan or typed code starts empty.
            SalesViewModel.SearchText = string.Empty;
            SalesViewModel.ShowScanMessage(message);
        }

        /// <summary>
        /// Carries each component's first-pass decisions into the question pass of
        /// HandleComboSelectionAsync.
        /// </summary>
        private sealed record ComboComponentPlan(
            ComboItemDto Item,
            ProductDetailDto? Detail,
            bool VariationIsFixed,
            RecipeVariationDto? LockedVariation,
            bool NeedsWizard);
    }
}
