using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Exchanges;
using Brilalin.LordaZo.Core.Models.Payment;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Features.POS;

public partial class PaymentViewModel : ObservableObject
{
    private readonly IOrderService _orderService;
    private readonly ISessionService _sessionService;
    private readonly IProductCacheRepository _productCacheRepository;
    private readonly IPaymentMethodCacheRepository _paymentMethodCacheRepository;
    private readonly IPrintService _printService;
    private readonly IStoreCreditService? _storeCreditService;
    private readonly Func<StoreCreditDialogViewModel, bool> _showStoreCreditDialog;

    /// <summary>
    /// Must equal the VALE-TROCA label in CanonicalCategories, since SelectPaymentMethod and
    /// MapDisplayToType compare against it.
    /// </summary>
    private const string StoreCreditLabel = "VALE-TROCA";

    /// <summary>
    /// Methods available to this terminal, filled by
    /// <see cref="LoadPaymentMethodsAsync"/>. Empty before the refresh
    /// completes; then only the baseline categories are shown.
    /// </summary>
    private List<LocalPaymentMethod> _availablePaymentMethods = new();

    /// <summary>
    /// Id of the seller payment method chosen (directly or via the brand modal).
    /// Null when only the CATEGORY was picked; then <see cref="AddPayment"/> maps
    /// the category name to the backend method.
    /// </summary>
    private string? _selectedPaymentMethodId;

    [ObservableProperty]
    private string _selectedPaymentMethod = "DINHEIRO";

    /// <summary>
    /// Currently highlighted CATEGORY in the payment grid. Distinct from
    /// <see cref="SelectedPaymentMethod"/>, which may contain the per-brand
    /// name. Selecting a brand changes only <see cref="SelectedPaymentMethod"/>;
    /// selecting a category sets both to the same value.
    /// </summary>
    [ObservableProperty]
    private string _selectedPaymentCategory = "DINHEIRO";

    /// <summary>
    /// Payment categories shown in the Pagamento window, rebuilt on each
    /// refresh based on the methods the seller actually has. Before the
    /// inventory is loaded, a baseline set is shown.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PaymentCategoryOption> _availableCategories = new();

    /// <summary>
    /// Sub-list of seller methods shown inside the brand modal. Filled by
    /// <see cref="SelectPaymentMethodCommand"/> when a category with 2+
    /// matching methods is clicked.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LocalPaymentMethod> _brandOptions = new();

    /// <summary>
    /// True while the brand modal is open.
    /// </summary>
    [ObservableProperty]
    private bool _showBrandPickerModal;

    /// <summary>
    /// Whether the store-credit backend answered the last probe; null until
    /// the first probe lands.
    /// </summary>
    [ObservableProperty]
    private bool? _isStoreCreditReachable;

    /// <summary>
    /// Notice about the store-credit category's reachability state, recalculated
    /// together with <see cref="AvailableCategories"/>.
    /// </summary>
    [ObservableProperty]
    private string _storeCreditNotice = string.Empty;

    private int _currentAmountCents = 0;

    /// <summary>
    /// The typed amount is kept in whole cents so keypad arithmetic never accumulates decimal
    /// rounding; 12345 cents shows as 123.45.
    /// </summary>
    public decimal CurrentAmount => (decimal)_currentAmountCents / 100m;

    /// <summary>
    /// A new pt-BR culture per read formats the amount as Brazilian currency regardless of the
    /// machine's culture.
    /// </summary>
    public string CurrentAmountDisplay => CurrentAmount.ToString("C2", new CultureInfo("pt-BR"));

    /// <summary>
    /// Canonical order of the buttons rendered in the Pagamento window, so the
    /// operator finds each category on the same slot every session.
    /// </summary>
    private static readonly IReadOnlyList<PaymentCategoryOption> CanonicalCategories = new[]
    {
        new PaymentCategoryOption(PaymentMethodType.DebitCard,    "DÉBITO",       "💳"),
        new PaymentCategoryOption(PaymentMethodType.Pix,          "PIX",          "📱"),
        new PaymentCategoryOption(PaymentMethodType.Cash,         "DINHEIRO",     "💵"),
        new PaymentCategoryOption(PaymentMethodType.CreditCard,   "CRÉDITO",      "💳"),
        new PaymentCategoryOption(PaymentMethodType.VoucherFood,  "ALIMENTAÇÃO",  "🍽️"),
        new PaymentCategoryOption(PaymentMethodType.VoucherMeal,  "REFEIÇÃO",     "🍴"),
        new PaymentCategoryOption(PaymentMethodType.StoreCredit,  "VALE-TROCA",   "🎟️"),
        new PaymentCategoryOption(PaymentMethodType.Other,        "OUTRO",        "💰"),
    };

    /// <summary>
    /// Id of this sale, used for store-credit holds and for the order created with them.
    /// </summary>
    public Guid SaleOrderId { get; } = Guid.NewGuid();

    [ObservableProperty]
    private ObservableCollection<PaymentEntryDto> _paymentEntries = new();

    [ObservableProperty]
    private decimal _orderTotal;

    /// <summary>
    /// Pedido do cliente associado a esta venda, repassado na criação do pedido.
    /// </summary>
    private readonly Guid? _customerOrderId;

    /// <summary>
    /// Venda de mesa associada. Quando informada, o pedido é lançado na conta da
    /// mesa e a comanda da cozinha não é impressa aqui. Null em venda balcão/delivery.
    /// </summary>
    private readonly TableSaleLink? _tableSale;

    [ObservableProperty]
    private decimal _totalPaid;

    [ObservableProperty]
    private decimal _remainingAmount;

    [ObservableProperty]
    private bool _isFullyPaid;

    [ObservableProperty]
    private bool _changeDisbursed;

    [ObservableProperty]
    private bool _showTrocoConfirmationModal;

    [ObservableProperty]
    private List<CartItemDto> _cartItems;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Releases the hold of a store-credit payment. Fire and forget.
    /// </summary>
    private void ReleaseHold(StoreCreditUse use)
    {
        // Without the service or a store id there is nothing to release against, so the hold is
        // left as it is.
        if (_storeCreditService == null || _sessionService.StoreId == null) return;
        // The release is not awaited, so failures are not seen here and the caller continues
        // immediately.
        _ = _storeCreditService.ReleaseHoldAsync(_sessionService.StoreId.Value, use.HoldId);
    }

    /// <summary>
    /// Stops the reachability probes and releases the holds of every store-credit
    /// payment still registered, when the operator walks away from the sale.
    /// </summary>
    public void Abandon()
    {
        // Cancelling first stops the probe loop from rebuilding categories on a view model that is
        // being left.
        _storeCreditMonitor.Cancel();
        // ToList snapshots the store-credit entries; the holds are released without removing the
        // entries.
        foreach (var entry in PaymentEntries.Where(payment => payment.StoreCredit != null).ToList())
            ReleaseHold(entry.StoreCredit!);
    }

    /// <summary>
    /// Raised when the order has been created successfully.
    /// </summary>
    public event EventHandler? PaymentCompleted;

    /// <summary>
    /// Id of the order created by finalization.
    /// </summary>
    public Guid? CreatedOrderId { get; private set; }

    /// <summary>
    /// Delivery fee added to the total (for delivery orders).
    /// </summary>
    private readonly decimal _deliveryFee;

    /// <summary>
    /// Taxa de entrega (para pedidos de delivery).
    /// </summary>
    public decimal DeliveryFee => _deliveryFee;

    /// <summary>
    /// Indica se há taxa de entrega a ser exibida.
    /// </summary>
    public bool HasDeliveryFee => _deliveryFee > 0;

    /// <summary>
    /// True when the operator has recorded more payment than the order total —
    /// i.e. money entered at the till exceeds what the customer owes.
    /// </summary>
    public bool HasChange => TotalPaid > OrderTotal;

    /// <summary>
    /// Absolute difference between amount paid and order total (only meaningful when HasChange).
    /// </summary>
    public decimal ChangeAmount => HasChange ? Math.Abs(RemainingAmount) : 0m;

    public PaymentViewModel(
        IOrderService orderService,
        ISessionService sessionService,
        IProductCacheRepository productCacheRepository,
        IPaymentMethodCacheRepository paymentMethodCacheRepository,
        IPrintService printService,
        List<CartItemDto> cartItems,
        decimal orderTotal,
        decimal deliveryFee = 0m,
        Guid? customerOrderId = null,
        TableSaleLink? tableSale = null,
        IStoreCreditService? storeCreditService = null,
        Func<StoreCreditDialogViewModel, bool>? showStoreCreditDialog = null)
    {
        _storeCreditService = storeCreditService;
        // Tests can inject the dialog call; otherwise the WPF window is shown.
        _showStoreCreditDialog = showStoreCreditDialog ?? ShowStoreCreditDialog;
        _deliveryFee = deliveryFee;
        _customerOrderId = customerOrderId;
        _tableSale = tableSale;
        _isProcessing = false;
        _orderService = orderService;
        _sessionService = sessionService;
        _productCacheRepository = productCacheRepository;
        _paymentMethodCacheRepository = paymentMethodCacheRepository;
        _printService = printService;
        _cartItems = cartItems;
        _orderTotal = orderTotal;

        // Static fallback so the window has cash + card options even before the
        // first inventory fetch lands; the async load below replaces this list
        // with whatever the seller actually has.
        RebuildAvailableCategories();

        // Every add or remove of a payment, including store-credit entries added from the dialog,
        // recomputes the totals through this handler.
        PaymentEntries.CollectionChanged += (_, _) => UpdateTotals();
        // Computes the initial remainder, equal to the order total since no payment exists yet.
        UpdateTotals();

        // Async refresh is intentionally fire-and-forget: VM constructor cannot
        // await, and the inventory may take a moment to sync from cloud.
        _ = LoadPaymentMethodsAsync();
    }

    /// <summary>
    /// Reloads the seller's inventory of payment methods and rebuilds the
    /// category buttons. Best-effort: failure leaves the static fallback in
    /// place rather than crashing the modal.
    /// </summary>
    private async Task LoadPaymentMethodsAsync()
    {
        try
        {
            // Without a store there is no catalogue to read and the baseline categories stay.
            if (_sessionService.StoreId == null) return;

            // The catalogue is per seller; the terminal is used only to keep the
            // catalogue of another terminal of the same seller out.
            var storeId = _sessionService.StoreId.Value.ToString();
            var terminalId = _sessionService.PosTerminalId?.ToString();

            _availablePaymentMethods = await _paymentMethodCacheRepository.ListAvailableForTerminalAsync(storeId, terminalId);
            // Rebuilding may move the selection if the current category is not in the seller's
            // catalogue.
            RebuildAvailableCategories();

            // Only a seller that has store-credit methods needs the probes. From here on
            // the category follows the backend's reachability.
            if (HasStoreCreditMethod && _storeCreditService != null)
                _ = MonitorStoreCreditReachabilityAsync(_storeCreditMonitor.Token);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ [PaymentViewModel] Falha ao carregar métodos: {ex.Message}");
        }
    }

    /// <summary>
    /// Recalculates <see cref="AvailableCategories"/> from canonical order +
    /// the methods the seller actually has for this terminal.
    /// </summary>
    private void RebuildAvailableCategories()
    {
        IEnumerable<PaymentCategoryOption> filtered;

        // An empty catalogue from the repository also keeps this baseline, not only a catalogue
        // that has not loaded yet.
        if (_availablePaymentMethods.Count == 0)
        {
            // No catalogue loaded yet (so no confirmed store-credit method): keep
            // the operational baseline visible. Vale-troca is excluded because
            // there is no method behind it to act on.
            filtered = CanonicalCategories.Where(c => c.Type != PaymentMethodType.Other && c.Type != PaymentMethodType.StoreCredit);
        }
        else
        {
            var presentTypes = _availablePaymentMethods.Select(m => m.Type).ToHashSet();
            // Enabled or not, the category stays on the window — it is a sale shape
            // this store accepts, so it has to be visibly unavailable rather than gone.
            var storeCreditEnabled = StoreCreditRules.IsCategoryEnabled(IsStoreCreditReachable);

            filtered = CanonicalCategories
                .Where(c => presentTypes.Contains((int)c.Type))
                .Select(c => c.Type == PaymentMethodType.StoreCredit ? c with { IsEnabled = storeCreditEnabled } : c);
        }

        StoreCreditNotice = StoreCreditRules.CategoryNotice(HasStoreCreditMethod, IsStoreCreditReachable);
        AvailableCategories = new ObservableCollection<PaymentCategoryOption>(filtered);
        EnsureValidSelection();
    }

    /// <summary>
    /// When <see cref="SelectedPaymentCategory"/> is no longer present in
    /// <see cref="AvailableCategories"/>, snap to the first available category
    /// so the cashier never lands on a button that can't be paid.
    /// </summary>
    private void EnsureValidSelection()
    {
        if (AvailableCategories.Count == 0) return;
        // Selection is compared by label, so a brand name in SelectedPaymentMethod never affects
        // this check.
        if (AvailableCategories.Any(c => c.Label == SelectedPaymentCategory)) return;

        var first = AvailableCategories[0].Label;
        SelectedPaymentCategory = first;
        SelectedPaymentMethod = first;
        // Dropping the method id makes the next payment fall back to the category mapping for the
        // new selection.
        _selectedPaymentMethodId = null;
        AddPaymentCommand.NotifyCanExecuteChanged();
        AddRemainingPaymentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void SelectPaymentMethod(string method)
    {
        // The store-credit category opens its own dialog instead of selecting a method.
        if (method == StoreCreditLabel)
        {
            _ = PayWithStoreCreditAsync();
            return;
        }

        SelectedPaymentMethod = method;
        SelectedPaymentCategory = method;

        // Default to "category as sale method" — if no seller method is resolved,
        // AddPayment falls back to the existing name-based mapping.
        _selectedPaymentMethodId = null;

        // Find all seller methods that map to this category's type.
        var typeForCategory = MapDisplayToType(method);
        var matchingMethods = _availablePaymentMethods
            .Where(m => m.Type == (int)typeForCategory)
            .ToList();

        // One matching method is selected silently; two or more open the brand modal; none keeps
        // the category name, which AddPayment maps by name.
        if (matchingMethods.Count == 1)
        {
            _selectedPaymentMethodId = matchingMethods[0].PaymentMethodId;
            SelectedPaymentMethod = matchingMethods[0].DisplayName;
        }
        else if (matchingMethods.Count >= 2)
        {
            // The modal is only opened; _selectedPaymentMethodId stays null until a brand is
            // picked, so a payment added meanwhile uses the category mapping.
            BrandOptions = new ObservableCollection<LocalPaymentMethod>(matchingMethods);
            ShowBrandPickerModal = true;
        }

        AddRemainingPaymentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picks the seller method chosen in the brand modal and closes it.
    /// </summary>
    [RelayCommand]
    private void SelectBrand(LocalPaymentMethod method)
    {
        // The command can be invoked with a null parameter from the view, so it is ignored.
        if (method == null) return;

        _selectedPaymentMethodId = method.PaymentMethodId;
        SelectedPaymentMethod = method.DisplayName;
        ShowBrandPickerModal = false;
        AddPaymentCommand.NotifyCanExecuteChanged();
        AddRemainingPaymentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CancelBrandPicker()
    {
        ShowBrandPickerModal = false;
    }

    /// <summary>
    /// Maps the user-facing label of a category (shown on the payment grid) to
    /// the backend <see cref="PaymentMethodType"/> used for the cache lookup.
    /// Falls back to <see cref="PaymentMethodType.Other"/> for an unknown label.
    /// </summary>
    private static PaymentMethodType MapDisplayToType(string displayName) => displayName switch
    {
        "DINHEIRO" => PaymentMethodType.Cash,
        "DÉBITO" => PaymentMethodType.DebitCard,
        "CRÉDITO" => PaymentMethodType.CreditCard,
        "PIX" => PaymentMethodType.Pix,
        "ALIMENTAÇÃO" => PaymentMethodType.VoucherFood,
        "REFEIÇÃO" => PaymentMethodType.VoucherMeal,
        StoreCreditLabel => PaymentMethodType.StoreCredit,
        _ => PaymentMethodType.Other,
    };

    /// <summary>
    /// True when the cached inventory carries a store-credit method.
    /// </summary>
    private bool HasStoreCreditMethod =>
        _availablePaymentMethods.Any(m => m.Type == (int)PaymentMethodType.StoreCredit);

    /// <summary>
    /// The store-credit method entry, for its account and for the method name shown on sales.
    /// </summary>
    private LocalPaymentMethod? StoreCreditMethod =>
        _availablePaymentMethods.FirstOrDefault(m => m.Type == (int)PaymentMethodType.StoreCredit);

    /// <summary>
    /// Name of the store-credit method as the cashier and the fiscal document know it.
    /// </summary>
    private string StoreCreditMethodName =>
        string.IsNullOrWhiteSpace(StoreCreditMethod?.DisplayName) ? "Vale-troca" : StoreCreditMethod!.DisplayName!;

    private void SetStoreCreditReachable(bool reachable)
    {
        // Rebuilding only on a change keeps the 30-second probe from resetting the category list
        // and the selection when nothing changed.
        if (IsStoreCreditReachable == reachable) return;
        IsStoreCreditReachable = reachable;

        // Re-runs the refresh with the new reachability in it, so the category changes state
        // while the window is open and the notice follows the same edge.
        RebuildAvailableCategories();
    }

    private readonly CancellationTokenSource _storeCreditMonitor = new();

    /// <summary>
    /// Probes the store-credit backend every 30 seconds while it answers and every
    /// 10 seconds while it does not, so the category follows its reachability.
    /// A failed probe counts as unreachable.
    /// </summary>
    private async Task MonitorStoreCreditReachabilityAsync(CancellationToken cancellationToken)
    {
        // One probe loop per view model; it runs until the sale is abandoned or an order is
        // created.
        while (!cancellationToken.IsCancellationRequested)
        {
            bool reachable;
            try
            {
                reachable = await _storeCreditService!.IsServerReachableAsync();
            }
            catch
            {
                reachable = false;
            }

            // A result that arrives after cancellation is dropped so the categories are not
            // rebuilt for a finished or abandoned sale.
            if (cancellationToken.IsCancellationRequested) break;

            SetStoreCreditReachable(reachable);

            try
            {
                // 30 s while reachable, 10 s while not, so recovery shows up on the window sooner
                // than a loss does.
                await Task.Delay(TimeSpan.FromSeconds(reachable ? 30 : 10), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Opens the store-credit dialog for the remaining amount and, when the operator
    /// confirms a credit, adds it as a payment. Requires the store-credit backend to
    /// be reachable to check the balance.
    /// </summary>
    public async Task PayWithStoreCreditAsync()
    {
        if (_storeCreditService == null || _sessionService.StoreId == null || StoreCreditMethod == null) return;
        // Store credit is offered only for an amount still owed; with nothing remaining the dialog
        // never opens.
        if (RemainingAmount <= 0) return;

        // A null reachability counts through the same rule as the category state, so the dialog is
        // blocked exactly when the button shows as unavailable.
        if (!Brilalin.LordaZo.Core.Exchanges.StoreCreditRules.IsCategoryEnabled(IsStoreCreditReachable))
        {
            ErrorMessage = "Vale-troca precisa de internet para conferir o saldo.";
            return;
        }

        ErrorMessage = string.Empty;

        var dialog = new StoreCreditDialogViewModel(
            _storeCreditService,
            _sessionService.StoreId.Value,
            SaleOrderId,
            _sessionService.PosTerminalId,
            RemainingAmount,
            PaymentEntries.Where(p => p.StoreCredit != null).Select(p => p.StoreCredit!.Code).ToList());

        // The codes already used in this sale are passed so the same credit is not applied twice.
        if (!_showStoreCreditDialog(dialog) || dialog.Result is not { } use) return;

        PaymentEntries.Add(new PaymentEntryDto
        {
            Method = "StoreCredit",
            PaymentMethodId = StoreCreditMethod.PaymentMethodId,
            Amount = use.Amount,
            Currency = "BRL",
            DisplayName = $"{StoreCreditMethodName} {StoreCreditRules.DisplayCode(use.Code)}",
            StoreCredit = use
        });
    }

    /// <summary>
    /// Runs the window on the UI thread and returns the answer the operator gave.
    /// </summary>
    private static bool ShowStoreCreditDialog(StoreCreditDialogViewModel viewModel)
    {
        var application = System.Windows.Application.Current;
        // Without a running WPF application there is no window to show, so the dialog counts as
        // cancelled.
        if (application == null) return false;

        // Invoke blocks the caller until the modal window closes, so the result is known when this
        // returns.
        return application.Dispatcher.Invoke(() =>
        {
            var window = new StoreCreditDialog(viewModel) { Owner = application.MainWindow };
            return window.ShowDialog() == true;
        });
    }

    [RelayCommand]
    private void AddDigit(string digit)
    {
        if (!int.TryParse(digit, out int digitValue))
            return;

        // Limit: max R$ 999999.99 (99999999 cents)
        if (_currentAmountCents >= 99999999)
            return;

        // Digits shift in from the right like a till keypad: 1234 cents followed by "5" becomes
        // 12345 cents, shown as R$ 123,45.
        _currentAmountCents = (_currentAmountCents * 10) + digitValue;
        OnPropertyChanged(nameof(CurrentAmount));
        OnPropertyChanged(nameof(CurrentAmountDisplay));
        AddPaymentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ClearAmount()
    {
        _currentAmountCents = 0;
        OnPropertyChanged(nameof(CurrentAmount));
        OnPropertyChanged(nameof(CurrentAmountDisplay));
        AddPaymentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Backspace()
    {
        // Integer division drops the last typed digit: 12345 becomes 1234, and 0 stays 0.
        _currentAmountCents /= 10;
        OnPropertyChanged(nameof(CurrentAmount));
        OnPropertyChanged(nameof(CurrentAmountDisplay));
        AddPaymentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void QuickAdd(string amount)
    {
        // The amount string is parsed with the current culture, so the command parameters must use
        // that culture's decimal separator.
        if (!decimal.TryParse(amount, out decimal addValue))
            return;

        // Converte o valor para centavos e soma ao total
        int addCents = (int)(addValue * 100);
        // QuickAdd adds to the typed amount instead of replacing it, so two taps on "50" plus
        // typed digits accumulate; "50" becomes 5000 cents and any fraction beyond cents is
        // truncated by the int cast.
        if (_currentAmountCents + addCents > 99999999)
            return;

        _currentAmountCents += addCents;
        OnPropertyChanged(nameof(CurrentAmount));
        OnPropertyChanged(nameof(CurrentAmountDisplay));
        AddPaymentCommand.NotifyCanExecuteChanged();
    }

    private bool CanAddRemainingPayment()
    {
        // Enabled only while money is still owed, so the remainder can never be added twice in a
        // row.
        return RemainingAmount > 0 && !string.IsNullOrEmpty(SelectedPaymentMethod);
    }

    [RelayCommand(CanExecute = nameof(CanAddRemainingPayment))]
    private void AddRemainingPayment()
    {
        var entry = new PaymentEntryDto
        {
            Method = ResolveBackendMethodName(),
            PaymentMethodId = _selectedPaymentMethodId,
            Amount = RemainingAmount,
            Currency = "BRL",
            DisplayName = SelectedPaymentMethod
        };

        PaymentEntries.Add(entry);
        // The typed amount is cleared even though it was not used, so a stale value cannot be
        // added afterwards.
        ClearAmount();
    }

    private bool CanAddPayment()
    {
        // A zero amount is never added; the keypad must hold at least one cent.
        return CurrentAmount > 0 && !string.IsNullOrEmpty(SelectedPaymentMethod);
    }

    [RelayCommand(CanExecute = nameof(CanAddPayment))]
    private void AddPayment()
    {
        var entry = new PaymentEntryDto
        {
            Method = ResolveBackendMethodName(),
            PaymentMethodId = _selectedPaymentMethodId,
            Amount = CurrentAmount,
            Currency = "BRL",
            DisplayName = SelectedPaymentMethod
        };

        PaymentEntries.Add(entry);
        ClearAmount();
    }

    /// <summary>
    /// When a seller method was picked, its type name is sent to the backend.
    /// Otherwise falls back to the category mapping.
    /// </summary>
    private string ResolveBackendMethodName()
    {
        if (_selectedPaymentMethodId != null)
        {
            var method = _availablePaymentMethods.FirstOrDefault(m => m.PaymentMethodId == _selectedPaymentMethodId);
            // The enum name of the seller method's type is sent, so a brand like a specific card
            // network reports as its category type.
            if (method != null) return ((PaymentMethodType)method.Type).ToString();
        }
        // Reached when no seller method was picked, or the picked id is no longer in the refreshed
        // catalogue.
        return MapPaymentMethodToBackend(SelectedPaymentMethod);
    }

    [RelayCommand]
    private void RemovePayment(PaymentEntryDto entry)
    {
        // The hold is released only when the entry was actually in the list, so removing the same
        // entry twice never releases twice.
        if (PaymentEntries.Remove(entry) && entry.StoreCredit != null)
            ReleaseHold(entry.StoreCredit);
    }

    private void UpdateTotals()
    {
        TotalPaid = PaymentEntries.Sum(p => p.Amount);
        // Can go negative; a negative remainder is what HasChange and ChangeAmount read as change
        // owed.
        RemainingAmount = OrderTotal - TotalPaid;
        IsFullyPaid = RemainingAmount <= 0;

        // Invalidate any prior troco-disbursement confirmation when totals
        // change — the operator must re-acknowledge if they add/remove a
        // payment after clicking DEVOLVER TROCO. Raise HasChange/ChangeAmount
        // notifications so the modal banner refreshes
        ChangeDisbursed = false;
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(ChangeAmount));

        // Notify that FinalizeOrderCommand can execute may have changed
        FinalizeOrderCommand.NotifyCanExecuteChanged();
        AddRemainingPaymentCommand.NotifyCanExecuteChanged();
        DisburseChangeCommand.NotifyCanExecuteChanged();
    }

    private bool CanDisburseChange()
    {
        return HasChange && !ChangeDisbursed;
    }

    [RelayCommand(CanExecute = nameof(CanDisburseChange))]
    private void DisburseChange()
    {
        // The cashier counted out paid.TotalPaid − order.OrderTotal in cash and handed
        // it to the customer. Mark the operation as confirmed so the FINALIZAR gate
        // re-arms.
        ChangeDisbursed = true;
        FinalizeOrderCommand.NotifyCanExecuteChanged();
        DisburseChangeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RequestFinalizeWithoutChange()
    {
        // Only opens a confirmation modal; actual finalization awaits the operator
        // confirming via ConfirmFinalizeWithoutChange.
        if (HasChange && !ChangeDisbursed)
        {
            ShowTrocoConfirmationModal = true;
        }
    }

    [RelayCommand]
    private async Task ConfirmFinalizeWithoutChange()
    {
        // Operator explicitly accepts retaining the overpaid money as part of the sale.
        ShowTrocoConfirmationModal = false;
        // Setting the flag before calling FinalizeOrder lets the change gate in CanFinalizeOrder
        // pass for this run.
        ChangeDisbursed = true;
        await FinalizeOrder();
    }

    [RelayCommand]
    private void CancelModal()
    {
        ShowTrocoConfirmationModal = false;
    }

    private bool CanFinalizeOrder()
    {
        // IsProcessing blocks a second finalization while the order is being created.
        if (!IsFullyPaid || IsProcessing)
            return false;

        // Finalization is blocked until the change is disbursed — the operator must hand
        // the cash back to the customer first, then confirm via DEVOLVER TROCO.
        if (HasChange && !ChangeDisbursed)
            return false;

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanFinalizeOrder))]
    private async Task FinalizeOrder()
    {
        IsProcessing = true;
        ErrorMessage = string.Empty;

        try
        {
            // Convert backend method names to backend enum format
            var payments = PaymentEntries.Select(p => new PaymentData
            {
                PaymentMethodId = !string.IsNullOrEmpty(p.PaymentMethodId)
                    ? Guid.Parse(p.PaymentMethodId)
                    : ResolvePaymentMethodId(p.Method),
                Method = p.Method,
                Amount = p.Amount,
                Currency = p.Currency,
                TransactionId = null,
                // Present only for a store-credit payment, which the backend debits and
                // fiscalizes as vale-troca rather than as a card.
                StoreCredit = p.StoreCredit is { } credit
                    ? new StoreCreditPaymentData { HoldId = credit.HoldId, Code = credit.Code }
                    : null
            }).ToList();

            // The change is deducted from the last payment, so the payments sent add
            // up to the order total.
            if (HasChange && payments.Count > 0)
            {
                var balancingEntry = payments.LastOrDefault();
                if (balancingEntry != null)
                {
                    balancingEntry.Amount -= ChangeAmount;
                }
            }

            // Quando a loja NÃO está em emissão automática, o operador escolhe no modal
            // se o documento fiscal é emitido.
            bool emitFiscalDocument = false;
            // Without a store id the fiscal question is never asked and no fiscal document is
            // requested.
            if (_sessionService.StoreId.HasValue)
            {
                var store = await _productCacheRepository.GetStoreByIdAsync(_sessionService.StoreId.Value.ToString());
                if (store != null && !store.IsAutomaticEmission)
                {
                    // The dialog has to be created on the UI thread; the call blocks until the
                    // operator answers, and any answer other than emit leaves the document off.
                    emitFiscalDocument = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var fiscalDialog = new FiscalEmissionDialog
                        {
                            Owner = System.Windows.Application.Current.MainWindow
                        };
                        fiscalDialog.ShowDialog();
                        return fiscalDialog.EmitFiscalDocument;
                    });
                }
            }

            // Com vale-troca no pagamento, o pedido é criado com o SaleOrderId, o mesmo
            // usado nas reservas do crédito. Venda de mesa vai para a conta da mesa.
            var orderId = PaymentEntries.Any(p => p.StoreCredit != null)
                ? await _orderService.CreateOrderWithIdAsync(SaleOrderId, CartItems, payments, emitFiscalDocument, _deliveryFee, _customerOrderId, _tableSale)
                : _tableSale is null
                    ? await _orderService.CreateOrderAsync(CartItems, payments, emitFiscalDocument, _deliveryFee, _customerOrderId)
                    : await _orderService.CreateOrderAsync(CartItems, payments, emitFiscalDocument, _deliveryFee, _customerOrderId, _tableSale);

            // An empty id is the order service's failure signal here; the sale stays open with its
            // payments and holds so the cashier can retry.
            if (orderId == Guid.Empty)
            {
                ErrorMessage = "Erro ao criar pedido. Tente novamente.";
                return;
            }

            CreatedOrderId = orderId;
            // Once the order exists the probes are no longer needed; holds are not released here
            // because the order now uses them.
            _storeCreditMonitor.Cancel();

            // Prints kitchen and customer tickets after finalize.
            // Mesa: a comanda da cozinha não é impressa aqui.
            var printKitchenTicket = _tableSale is null;
            // Printing runs in the background so a slow or missing printer does not hold the
            // payment screen; print errors are only logged and never undo the created order.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Kitchen ticket
                    if (printKitchenTicket)
                    {
                        var kitchenTicketData = new KitchenTicketData
                        {
                            StoreName = _sessionService.StoreName ?? "",
                            OrderNumber = orderId.ToString().Substring(0, 8).ToUpper(),
                            OrderDate = DateTime.Now,
                            Items = CartItems.Select(ci => new KitchenTicketItem
                            {
                                ProductName = ci.ProductName,
                                Quantity = ci.Quantity,
                                VariationText = ci.VariationText,
                                Addons = ci.SelectedAddons?.Select(a => SaleReprint.AddonLabel(a.Addon.AddonProductName, a.Quantity)).ToList(),
                                ComboComponents = ci.ComboComponents.Any()
                                    ? ci.ComboComponents.Select(c => c.Summary).ToList()
                                    : null
                            }).ToList()
                        };

                        await _printService.PrintKitchenTicketAsync(kitchenTicketData, false);
                    }

                    // Sales receipt
                    var store = _sessionService.StoreId.HasValue
                        ? await _productCacheRepository.GetStoreByIdAsync(_sessionService.StoreId.Value.ToString())
                        : null;

                    var receiptData = new SalesReceiptData
                    {
                        StoreName = _sessionService.StoreName ?? "",
                        Cnpj = store?.Cnpj,
                        IE = store?.IE,
                        Address = FormatStoreAddress(store),
                        OrderNumber = orderId.ToString().Substring(0, 8).ToUpper(),
                        OrderDate = DateTime.Now,
                        CashierName = _sessionService.CashierName ?? "",
                        Items = CartItems.Select(ci => new SalesReceiptItem
                        {
                            ProductName = ci.ProductName,
                            Quantity = ci.Quantity,
                            UnitPrice = ci.UnitPrice,
                            TotalPrice = ci.Subtotal,
                            VariationText = ci.VariationText,
                            Addons = ci.SelectedAddons?.Select(a => SaleReprint.AddonLabel(a.Addon.AddonProductName, a.Quantity)).ToList()
                        }).ToList(),
                        SubTotal = CartItems.Sum(ci => ci.Subtotal),
                        DeliveryFee = _deliveryFee,
                        TotalDiscount = 0,
                        Total = OrderTotal,
                        Payments = PaymentEntries.Select(p => new SalesReceiptPayment
                        {
                            Method = p.StoreCredit != null ? StoreCreditMethodName : p.DisplayName,
                            Amount = p.Amount,
                            StoreCreditCode = p.StoreCredit?.Code,
                            StoreCreditBalanceAfter = p.StoreCredit?.BalanceAfter,
                            StoreCreditExpiresAt = p.StoreCredit?.CreditExpiresAt
                        }).ToList()
                    };

                    await _printService.PrintSalesReceiptAsync(receiptData, false);
                    // The drawer opens only after the receipt print completes; a printing
                    // exception skips the drawer as well.
                    await _printService.OpenCashDrawerAsync();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"❌ [PaymentViewModel] Erro ao imprimir cupons: {ex.Message}");
                }
            });

            // Raised right after the print task is started, without waiting for it, so listeners
            // may close the screen while tickets are still printing.
            PaymentCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao finalizar venda: {ex.Message}";
        }
        finally
        {
            // Reset on every path, including a failed order, so the cashier can try again.
            IsProcessing = false;
            FinalizeOrderCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Formats fiscal address from a LocalStore (store cache entity).
    /// Returns null if no fiscal address is available.
    /// </summary>
    private static string? FormatStoreAddress(LocalStore? store)
    {
        // Returns null both for a missing store and for a store with neither street nor city, so
        // the receipt can leave the address out.
        if (store == null) return null;

        var parts = new List<string>();

        // Number and neighborhood are appended only when a street exists; a city line is built
        // independently of the street.
        if (!string.IsNullOrEmpty(store.FiscalStreet))
        {
            var line1 = store.FiscalStreet;
            if (!string.IsNullOrEmpty(store.FiscalNumber))
                line1 += $", {store.FiscalNumber}";
            if (!string.IsNullOrEmpty(store.FiscalNeighborhood))
                line1 += $" - {store.FiscalNeighborhood}";
            parts.Add(line1);
        }

        if (!string.IsNullOrEmpty(store.FiscalCity))
        {
            var line2 = store.FiscalCity;
            if (!string.IsNullOrEmpty(store.FiscalUF))
                line2 += $" - {store.FiscalUF}";
            if (!string.IsNullOrEmpty(store.FiscalZipCode))
                line2 += $"  CEP: {store.FiscalZipCode}";
            parts.Add(line2);
        }

        // Lines are joined with "\n" for the receipt layout.
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    /// <summary>
    /// Maps UI payment method display names to backend format.
    /// Backend expects: "Cash", "DebitCard", "Pix", etc.
    /// </summary>
    private string MapPaymentMethodToBackend(string displayName)
    {
        return displayName switch
        {
            "DINHEIRO" => "Cash",
            "DÉBITO" => "DebitCard",
            "CRÉDITO" => "CreditCard",
            "PIX" => "Pix",
            "ALIMENTAÇÃO" => "VoucherFood",
            "REFEIÇÃO" => "VoucherMeal",
            _ => "Cash"
        };
    }

    /// <summary>
    /// Resolves PaymentMethodId from the vendor's method cache based on the backend method name.
    /// </summary>
    private Guid? ResolvePaymentMethodId(string backendMethodName)
    {
        // With an empty catalogue there is nothing to match, so no method id is sent.
        if (_availablePaymentMethods.Count == 0)
            return null;

        var type = backendMethodName switch
        {
            "Cash" => (int)PaymentMethodType.Cash,
            "DebitCard" => (int)PaymentMethodType.DebitCard,
            "CreditCard" => (int)PaymentMethodType.CreditCard,
            "Pix" => (int)PaymentMethodType.Pix,
            "VoucherFood" => (int)PaymentMethodType.VoucherFood,
            "VoucherMeal" => (int)PaymentMethodType.VoucherMeal,
            _ => (int)PaymentMethodType.Other
        };

        // The first cached method of the type is used, so with several brands of one type the
        // choice depends on the catalogue order.
        var method = _availablePaymentMethods.FirstOrDefault(m => m.Type == type);
        return method != null ? Guid.Parse(method.PaymentMethodId) : null;
    }

    public static string GetPaymentMethodIcon(string displayName)
    {
        return displayName switch
        {
            "DINHEIRO" => "💵",
            "DÉBITO" => "💳",
            "CRÉDITO" => "💳",
            "PIX" => "📱",
            "ALIMENTAÇÃO" => "🍽️",
            "REFEIÇÃO" => "🍴",
            _ => "💰"
        };
    }
}
