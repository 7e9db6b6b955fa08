using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Delivery;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Search;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Drives the delivery queue screen: it polls the server, mirrors the result into an
/// in-memory board, and pushes the board's actions (open, accept, advance) back out.
///
/// A network failure keeps the last known board on screen and flags it as unavailable,
/// so transient connectivity loss cannot clear the queue.
/// </summary>
public partial class DeliveryQueueViewModel : ObservableObject
{
    /// <summary>
    /// How often the board asks the server for changes.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly IDeliveryService _deliveryService;
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly IDeliverySaleIntakeService _saleIntakeService;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<DeliveryOrderDto> _orders = new();

    [ObservableProperty]
    private DeliverySessionDto? _session;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedOrder))]
    private DeliveryOrderDto? _selectedOrder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlert))]
    private DeliveryOrderDto? _alertingOrder;

    [ObservableProperty]
    private int _completedTodayCount;

    [ObservableProperty]
    private CompletedTodayDto? _completedToday;

    [ObservableProperty]
    private bool _isCompletedTodayOpen;

    [ObservableProperty]
    private bool _isUnavailable;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// The store's default delivery fee, mirrored from the open session; zero while there is
    /// none. It is also what a newly opened session is started with.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeliveryPricingLabel))]
    private decimal _defaultDeliveryFee;

    /// <summary>
    /// O repasse da taxa — o que o administrador definiu para o motoboy ficar com
    /// ela. Separado da taxa cobrada do cliente.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeliveryPricingLabel))]
    private decimal _defaultCourierPayout;

    /// <summary>
    /// O que o administrador configurou nesta loja para a Entrega — taxa cobrada do
    /// cliente e repasse ao motoboy.
    /// </summary>
    public string DeliveryPricingLabel => DefaultCourierPayout > 0
        ? $"Entrega {DefaultDeliveryFee:C} · repasse {DefaultCourierPayout:C}"
        : $"Entrega {DefaultDeliveryFee:C}";

    public bool HasSelectedOrder => SelectedOrder is not null;

    public bool HasAlert => AlertingOrder is not null;

    /// <summary>Where the cashier's mute preference is kept between runs.</summary>
    private readonly DeliverySoundPreferenceStorage _soundPreference = new();

    /// <summary>Whether the cashier has silenced the chime locally. Mirrored to disk on every
    /// toggle so the preference survives a restart without a server round-trip.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SoundIcon)), NotifyPropertyChangedFor(nameof(SoundTooltip))]
    private bool _soundMuted;

    /// <summary>Whether the chime is actually playing right now, independent of the preference —
    /// a muted preference never shows this as true.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SoundIcon)), NotifyPropertyChangedFor(nameof(SoundTooltip))]
    private bool _soundRinging;

    private MediaPlayer? _ring;

    /// <summary>The icon follows the preference, not the transient 'is playing' state — a muted
    /// queue keeps the muted icon even while no alert is playing at all.</summary>
    public string SoundIcon => SoundMuted ? "\uE74F" : "\uE767";

    public string SoundTooltip => SoundMuted
        ? "Som desligado. Clique para ligar"
        : SoundRinging ? "Tocando. Clique para desligar o som" : "Som ligado. Clique para desligar";

    /// <summary>The board's columns, each holding its live orders and, for the new orders, the
    /// scheduled ones apart.</summary>
    public ObservableCollection<DeliveryBoardColumn> Columns { get; } = new()
    {
        new DeliveryBoardColumn("novos", "Novos", "Accent500Brush"),
        new DeliveryBoardColumn("preparo", "Em preparo", "Primary500Brush"),
        new DeliveryBoardColumn("prontos", "Prontos", "#22C55E"),
        new DeliveryBoardColumn("rota", "Em rota", "#38BDF8")
    };

    public ObservableCollection<ChannelStatusDto> Channels { get; } = new();

    /// <summary>Ids of orders already counted as arrived, so a re-poll does not ring twice.</summary>
    private readonly HashSet<Guid> _knownOrders = new();

    /// <summary>The first poll establishes the baseline silently — orders waiting from before the
    /// screen opened would otherwise ring at once, not when they actually arrive.</summary>
    private bool _firstLoad = true;

    /// <summary>Counts started polls, so only the most recent one applies its reply.</summary>
    private int _pollSequence;

    public bool HasOpenSession => Session?.IsOpen ?? false;

    public bool IsAcceptingOrders => Session?.IsAcceptingOrders ?? false;

    /// <summary>Orders waiting on a decision — the only thing the operator must act on.</summary>
    public int PendingCount => Orders.Count(o => o.Status == "Received");

    public string StatusLabel => HasOpenSession
        ? (IsAcceptingOrders ? "Recebendo pedidos" : "Aberto, sem resposta do servidor")
        : "Delivery fechado";

    public string StatusBackground => HasOpenSession
        ? (IsAcceptingOrders ? "#DCFCE7" : "Primary100Brush")
        : "#EEF0F4";

    public string StatusForeground => HasOpenSession
        ? (IsAcceptingOrders ? "#166534" : "Primary900Brush")
        : "#5B626C";

    /// <summary>Asked when the cashier taps Recusar or Cancelar, with the order and the resolution.
    /// Returns the reason the cashier typed, or null when they back out — the seam that keeps this
    /// view model testable without a window.</summary>
    public Func<DeliveryOrderDto, DeliveryResolution, string?> AskResolutionReason { get; set; } =
        ShowResolutionDialog;

    public event EventHandler<DeliveryOrderAcceptedEventArgs>? OrderAccepted;

    public DeliveryQueueViewModel(
        IDeliveryService deliveryService,
        ISessionService sessionService,
        IPrintService printService,
        IDeliverySaleIntakeService saleIntakeService,
        IServiceScopeFactory scopeFactory)
    {
        _deliveryService = deliveryService;
        _sessionService = sessionService;
        _printService = printService;
        _saleIntakeService = saleIntakeService;
        _scopeFactory = scopeFactory;

        // The preference is read before any poll can start a ring, so a muted cashier never hears
        // the first alert.
        SoundMuted = _soundPreference.LoadMuted();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = PollInterval };
        // DispatcherTimer ticks on the UI thread, so each poll touches the bound collections
        // without marshalling. A tick can start while an earlier poll is still awaiting the
        // server.
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public void Start()
    {
        // Start is idempotent: a second call while the timer runs would otherwise fire an extra
        // poll and menu load.
        if (_timer.IsEnabled) return;

        _timer.Start();
        // Polls at once so the board does not sit empty for the first ten-second interval.
        _ = PollAsync();
        _ = LoadMenuProductsAsync();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Re-reads the store's cached product list.</summary>
    public void RefreshMenuProducts() => _ = LoadMenuProductsAsync();

    private async Task PollAsync()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        // A null queue means the server could not be reached. The last board stays as it was and
        // is only flagged, so connectivity loss never empties it.
        var pollId = ++_pollSequence;
        var queue = await _deliveryService.PollQueueAsync(storeId);
        // A reply from a poll that a newer one has overtaken is dropped, so the board never goes back.
        if (pollId != _pollSequence) return;
        if (queue is null)
        {
            IsUnavailable = true;
            return;
        }

        IsUnavailable = false;
        // The order of the steps below matters. The columns are rebuilt from Orders, so SyncOrders
        // must run first. The selected order is looked up again only after Orders holds the new
        // instances.
        Session = queue.Session;
        // Falls back to zero with no open session, and OpenSession sends this value back as the
        // new session's fee.
        DefaultDeliveryFee = queue.Session?.DefaultDeliveryFee ?? 0m;
        DefaultCourierPayout = queue.Session?.DefaultCourierPayout ?? 0m;
        SyncOrders(queue.Orders);
        RebuildColumns();
        AnnounceArrivals(queue.Orders);
        RefreshSelectedOrder();
        CompletedTodayCount = queue.CompletedTodayCount;

        Channels.Clear();
        foreach (var channel in queue.Channels)
        {
            Channels.Add(channel);
        }

        // This runs after the board update, so a slow cache read never delays what the cashier
        // sees.
        await RefreshMenuProductsIfCatalogChangedAsync();
        // Not awaited, so intake of accepted sales never holds up the poll or the next tick.
        _ = _saleIntakeService.ProcessAsync();
        // These computed properties have no backing field that raises change notification, so they
        // are announced by hand once Session and Orders are final.
        NotifyDerived();
    }

    private void NotifyDerived()
    {
        OnPropertyChanged(nameof(HasOpenSession));
        OnPropertyChanged(nameof(IsAcceptingOrders));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusBackground));
        OnPropertyChanged(nameof(StatusForeground));
    }

    private void SyncOrders(List<DeliveryOrderDto> incoming)
    {
        // Orders mirrors the server list exactly. Ids missing from the server are removed, known
        // ids take the new instance, and new ids are appended.
        var incomingIds = incoming.Select(o => o.DeliveryOrderId).ToHashSet();

        // Walks backwards so that RemoveAt does not shift the indices still to be visited.
        for (var i = Orders.Count - 1; i >= 0; i--)
        {
            if (!incomingIds.Contains(Orders[i].DeliveryOrderId))
            {
                Orders.RemoveAt(i);
            }
        }

        foreach (var order in incoming)
        {
            var index = -1;
            for (var i = 0; i < Orders.Count; i++)
            {
                if (Orders[i].DeliveryOrderId == order.DeliveryOrderId)
                {
                    index = i;
                    break;
                }
            }

            if (index >= 0)
            {
                // The server sends fresh instances each poll. Replacing the slot gives bindings
                // the new status while the card keeps its place in the list.
                Orders[index] = order;
            }
            else
            {
                Orders.Add(order);
            }
        }
    }

    private void RebuildColumns()
    {
        foreach (var column in Columns)
        {
            // Each column's cards are recomputed from the whole of Orders. An order whose status
            // changed moves between columns here.
            var inColumn = Orders.Where(o => DeliveryBoard.ColumnFor(o.Status) == column.Key).ToList();

            // Only the new-orders column splits out scheduled orders, sorted by when they are due.
            // Every other column has an empty scheduled list.
            var scheduled = column.Key == "novos"
                ? inColumn.Where(DeliveryBoard.IsScheduled).OrderBy(o => o.ScheduledFor).ToList()
                : new List<DeliveryOrderDto>();

            // Scheduled orders are kept out of the live list, so no order shows twice in the
            // new-orders column. Live cards run oldest first.
            var live = inColumn
                .Where(o => !scheduled.Contains(o))
                .OrderBy(o => o.CreatedAt)
                .ToList();

            ReplaceInPlace(column.Orders, live);
            ReplaceInPlace(column.Scheduled, scheduled);
            // The counts are derived from the two lists, so they are announced only after both are
            // final.
            column.NotifyCounts();
        }
    }

    /// <summary>Brings <paramref name="target"/> to the order of <paramref name="desired"/> with
    /// the fewest collection changes, so the board does not redraw cards that did not move.</summary>
    private static void ReplaceInPlace(ObservableCollection<DeliveryOrderDto> target, IReadOnlyList<DeliveryOrderDto> desired)
    {
        // Removes cards that are no longer wanted first. After that, every card left in target
        // also appears in desired.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            var id = target[i].DeliveryOrderId;
            if (!desired.Any(o => o.DeliveryOrderId == id))
            {
                target.RemoveAt(i);
            }
        }

        for (var i = 0; i < desired.Count; i++)
        {
            var wanted = desired[i];
            var existing = target.FirstOrDefault(o => o.DeliveryOrderId == wanted.DeliveryOrderId);
            if (existing is null)
            {
                // The index is clamped because target may still be shorter than i. Example:
                // desired is A, B, C and target holds only C. A is inserted at 0, giving A, C. B
                // is inserted at 1, giving A, B, C. C is already at index 2, so it does not move.
                target.Insert(Math.Min(i, target.Count), wanted);
                continue;
            }

            var index = target.IndexOf(existing);
            // The slot is replaced only when the server sent a new instance. An unchanged card
            // then raises no event and is not redrawn.
            if (!ReferenceEquals(existing, wanted))
            {
                target[index] = wanted;
            }

            // Moving the card, rather than removing and re-inserting it, keeps the bound element
            // alive.
            if (index != i)
            {
                target.Move(index, i);
            }
        }
    }

    private void AnnounceArrivals(List<DeliveryOrderDto> incoming)
    {
        // An arrival is a Received order whose id was not Received at the previous poll.
        var arrived = incoming
            .Where(o => o.Status == "Received" && !_knownOrders.Contains(o.DeliveryOrderId))
            .ToList();

        // The baseline poll never alerts. When several orders arrive together, only the last one
        // in the server's order becomes the alert.
        if (!_firstLoad && arrived.Count > 0)
        {
            AlertingOrder = arrived[^1];
        }

        // The set is rebuilt to hold only the ids that are Received now. An id that leaves
        // Received and comes back later counts as a new arrival again.
        _knownOrders.Clear();
        foreach (var order in incoming.Where(o => o.Status == "Received"))
        {
            _knownOrders.Add(order.DeliveryOrderId);
        }

        _firstLoad = false;

        // The alert is dropped as soon as its order is no longer Received, for example once
        // accepted elsewhere or gone from the queue. The ring then stops below.
        if (AlertingOrder is not null)
        {
            var alertingId = AlertingOrder.DeliveryOrderId;
            var current = incoming.FirstOrDefault(o => o.DeliveryOrderId == alertingId);
            AlertingOrder = current?.Status == "Received" ? current : null;
        }

        UpdateRing();
    }

    private void RefreshSelectedOrder()
    {
        if (SelectedOrder is null) return;

        var selectedId = SelectedOrder.DeliveryOrderId;
        // Selects the fresh instance for the same id. If the order has left the queue, this
        // becomes null and the detail view closes.
        SelectedOrder = Orders.FirstOrDefault(o => o.DeliveryOrderId == selectedId);
    }

    [RelayCommand]
    private void OpenOrder(DeliveryOrderDto? order)
    {
        if (order is null) return;

        SelectedOrder = order;
        // Opening the alerting order counts as seeing it, so the chime stops. Opening any other
        // order leaves the alert ringing.
        if (AlertingOrder?.DeliveryOrderId == order.DeliveryOrderId)
        {
            AlertingOrder = null;
            UpdateRing();
        }
    }

    [RelayCommand]
    private void CloseOrder() => SelectedOrder = null;

    [RelayCommand]
    private void ToggleSound()
    {
        SoundMuted = !SoundMuted;
        PersistMuted(SoundMuted);
        UpdateRing();
    }

    private void UpdateRing()
    {
        // Ringing needs both an alert and an unmuted preference. Every other case ends in a stop.
        if (HasAlert && !SoundMuted)
        {
            StartRing();
            return;
        }

        StopRing();
    }

    private void StartRing()
    {
        // The guard keeps repeated UpdateRing calls on each poll from rewinding a chime that is
        // already playing.
        if (SoundRinging) return;

        try
        {
            // The player is built once. If the sound file is missing, the result stays null and
            // creation is tried again on the next alert.
            _ring ??= CreateRing();
            if (_ring is null) return;

            _ring.Position = TimeSpan.Zero;
            _ring.Play();
            SoundRinging = true;
        }
        catch (Exception)
        {
            // A playback failure is swallowed so the queue keeps working without sound.
            // SoundRinging stays false, so the next alert tries again.
            SoundRinging = false;
        }
    }

    private MediaPlayer? CreateRing()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sounds", "received-order.mp3");
        if (!File.Exists(path)) return null;

        var player = new MediaPlayer();
        // The chime loops until StopRing is called, so an unanswered order keeps ringing.
        player.MediaEnded += (_, _) =>
        {
            player.Position = TimeSpan.Zero;
            player.Play();
        };
        player.Open(new Uri(path));
        return player;
    }

    private void StopRing()
    {
        // Nothing is touched unless a chime was started.
        if (!SoundRinging) return;

        try
        {
            _ring?.Pause();
            if (_ring is not null)
            {
                // Rewinds the chime so the next alert starts it from the beginning.
                _ring.Position = TimeSpan.Zero;
            }
        }
        catch (Exception)
        {
        }

        SoundRinging = false;
    }

    private void PersistMuted(bool value) => _soundPreference.SaveMuted(value);

    [RelayCommand]
    private async Task OpenSession()
    {
        if (_sessionService.StoreId is not { } storeId || _sessionService.CashRegisterId is not { } cashRegisterId)
        {
            StatusMessage = "Abra um caixa antes de iniciar o delivery.";
            return;
        }

        IsBusy = true;
        try
        {
            // The session opens with the fee last mirrored from the server, or zero if no session
            // has been seen.
            var (session, error) = await _deliveryService.OpenSessionAsync(storeId, cashRegisterId, DefaultDeliveryFee);
            if (session is null)
            {
                // A failure with no message from the server still shows a generic one.
                StatusMessage = error ?? "Não foi possível abrir o delivery.";
                return;
            }

            Session = session;
            StatusMessage = null;
            await PollAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CloseSession()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        IsBusy = true;
        try
        {
            var (closed, error) = await _deliveryService.CloseSessionAsync(storeId);
            // A successful close clears the message, and a failed one shows whatever error came
            // back, which may be null.
            StatusMessage = closed ? null : error;
            if (closed)
            {
                Session = null;
                // The board is emptied at once, so cards from the closed session do not linger
                // until the poll below replaces them.
                Orders.Clear();
            }

            await PollAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Accept(DeliveryOrderDto? order)
    {
        if (order is null || _sessionService.StoreId is not { } storeId) return;

        IsBusy = true;
        try
        {
            // The order is marked before the server call, so intake already treats it as accepted
            // on this terminal if it sees the acceptance first. On failure the mark is forgotten
            // so another terminal's acceptance is not taken as local.
            _saleIntakeService.MarkAcceptedHere(order.DeliveryOrderId);
            var (accepted, error) = await _deliveryService.AcceptAsync(storeId, order.DeliveryOrderId, null);
            if (accepted is null)
            {
                _saleIntakeService.ForgetAcceptedHere(order.DeliveryOrderId);
                StatusMessage = error;
                // Re-polls even on failure, because the order may have changed on the server, for
                // example already taken elsewhere.
                await PollAsync();
                return;
            }

            StatusMessage = accepted.HasUnmappedItems
                ? "Pedido aceito. Há item do canal sem vínculo: a nota fiscal fica bloqueada até vincular."
                : null;
            await PollAsync();
            OrderAccepted?.Invoke(this, new DeliveryOrderAcceptedEventArgs(accepted));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Advance(DeliveryOrderDto? order)
    {
        if (order is null || _sessionService.StoreId is not { } storeId) return;

        // Accepted goes to Ready and Ready goes to Dispatched. Any other status is sent as
        // Concluded, so a Dispatched order finishes from here.
        var nextStatus = order.Status switch
        {
            "Accepted" => "Ready",
            "Ready" => "Dispatched",
            _ => "Concluded"
        };

        var (_, error) = await _deliveryService.AdvanceAsync(storeId, order.DeliveryOrderId, nextStatus);
        if (error is not null)
        {
            StatusMessage = error;
        }

        await PollAsync();
    }

    [RelayCommand]
    private async Task RetrySale(DeliveryOrderDto? order)
    {
        if (order is null || _sessionService.StoreId is not { } storeId) return;

        IsBusy = true;
        try
        {
            var (_, error) = await _deliveryService.RetrySaleAsync(storeId, order.DeliveryOrderId);
            StatusMessage = error ?? $"Venda do pedido #{order.DisplayId} gerada.";
            await PollAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Pedidos concluídos hoje ──────────────────────────────────────────────

    [RelayCommand]
    private async Task OpenCompletedToday()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        // The panel opens before the fetch, so it shows at once and fills in when the data
        // arrives. A failed fetch leaves CompletedToday as null.
        IsCompletedTodayOpen = true;
        CompletedToday = await _deliveryService.GetCompletedTodayAsync(storeId);
    }

    [RelayCommand]
    private void CloseCompletedToday() => IsCompletedTodayOpen = false;

    [RelayCommand]
    private async Task PrintTicket(DeliveryOrderDto? order)
    {
        if (order is null) return;

        try
        {
            var ticket = DeliverySaleIntake.BuildReprintTicket(order, _sessionService.StoreName);
            // Failure can show up either as false or as an exception. Both end in a message, never
            // a crash.
            var printed = await _printService.PrintKitchenTicketAsync(ticket, true);
            StatusMessage = printed
                ? null
                : "Não foi possível imprimir a comanda. Confira a impressora do terminal.";
        }
        catch (Exception)
        {
            StatusMessage = "Não foi possível imprimir a comanda.";
        }
    }

    // ── Cardápio do PDV: buscar + indisponibilidade temporária ───────────────

    /// <summary>The product cache's stamp when the menu list was last loaded, so a poll only
    /// re-reads the list when the catalog actually changed.</summary>
    private ProductCacheStamp? _loadedStamp;

    /// <summary>
    /// Which of the menu's two lists is showing — products or adicionais.
    /// </summary>
    [ObservableProperty] private bool _isAddonsTabSelected;

    /// <summary>
    /// Whether the addon list could not be read from the server — shown apart from an addon list
    /// that is genuinely empty.
    /// </summary>
    [ObservableProperty] private bool _addonsUnavailable;

    /// <summary>
    /// The store's addons with their pause state, read from the server when the availability
    /// dialog opens and after an addon is paused or released.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MenuAddonAvailability> _menuAddons = new();

    /// <summary>Every active product the store shows on its menu, from the local cache,
    /// alphabetical, with pause state.</summary>
    [ObservableProperty] private ObservableCollection<MenuProductAvailability> _menuProducts = new();

    /// <summary>
    /// The addons currently showing — <see cref="MenuAddons"/> narrowed by
    /// <see cref="MenuSearchText"/>. Rebuilding a filtered copy instead of hiding items in place
    /// keeps the binding simple (the grid follows the collection's own change notification) and
    /// lets OnMenuSearchTextChanged be the one place the filter is recomputed.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MenuAddonAvailability> _filteredMenuAddons = new();

    /// <summary>
    /// The products currently showing — <see cref="MenuProducts"/> narrowed by
    /// <see cref="MenuSearchText"/>. Rebuilt rather than filtered in place, like
    /// <see cref="FilteredMenuAddons"/>, so the grid follows the collection's own change
    /// notification instead of a per-item visibility flag.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MenuProductAvailability> _filteredMenuProducts = new();

    /// <summary>The text narrowing both menu lists.</summary>
    [ObservableProperty] private string? _menuSearchText = string.Empty;

    private async Task RefreshMenuProductsIfCatalogChangedAsync()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        using var scope = _scopeFactory.CreateScope();
        var stamp = await scope.ServiceProvider
            .GetRequiredService<IProductCacheRepository>()
            .GetProductCacheStampAsync(storeId.ToString());

        // The stamp comparison keeps each poll from re-reading and re-sorting the whole product
        // cache when the catalog has not changed.
        if (_loadedStamp == stamp) return;

        await LoadMenuProductsAsync();
    }

    private async Task LoadMenuProductsAsync()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        using var scope = _scopeFactory.CreateScope();
        var productCache = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
        var stamp = await productCache.GetProductCacheStampAsync(storeId.ToString());

        // Products whose details are missing are treated as not shown on the menu. Guid.Parse
        // expects each cached ProductId to be a valid Guid.
        var products = (await productCache.GetActiveProductsByStoreAsync(storeId.ToString()))
            .Select(p => new { Local = p, Details = p.GetProductDetails() })
            .Where(x => x.Details?.ShowOnMenu ?? false)
            .OrderBy(x => x.Local.Name)
            .Select(x => new MenuProductAvailability(Guid.Parse(x.Local.ProductId), x.Local.Name, x.Details!.SoldOutUntil))
            .ToList();

        MenuProducts = new ObservableCollection<MenuProductAvailability>(products);
        // The stamp is read before the products, so a change made during the read shows up as a
        // new stamp on the next poll.
        _loadedStamp = stamp;
    }

    /// <summary>
    /// Marca um produto, ou um adicional, como indisponível por este dia.
    /// </summary>
    [RelayCommand] private Task MarkSoldOutToday(MenuAvailabilityItem item) =>
        SetPauseAsync(item, soldOut: true, MenuPauseDuration.Today);

    [RelayCommand] private Task PauseIndefinitely(MenuAvailabilityItem item) =>
        SetPauseAsync(item, soldOut: true, MenuPauseDuration.Indefinite);

    [RelayCommand] private Task MakeAvailable(MenuAvailabilityItem item) =>
        SetPauseAsync(item, soldOut: false, MenuPauseDuration.Today);

    /// <summary>Which items have a request in flight, so a fast second tap cannot race the server.</summary>
    private readonly HashSet<Guid> _pausesInFlight = new();

    private async Task SetPauseAsync(MenuAvailabilityItem item, bool soldOut, MenuPauseDuration duration)
    {
        // Add returns false when the item already has a request in flight, so a second tap is
        // ignored rather than sent.
        if (item is null || _sessionService.StoreId is not { } storeId || !_pausesInFlight.Add(item.Id)) return;

        try
        {
            var result = item is MenuAddonAvailability
                ? await _deliveryService.SetAddonSoldOutAsync(storeId, item.Id, soldOut, duration)
                : await _deliveryService.SetProductSoldOutAsync(storeId, item.Id, soldOut, duration);

            if (result is null)
            {
                StatusMessage = "Não foi possível alterar a disponibilidade. Verifique a conexão.";
                return;
            }

            // If the server reports the item as paused without an end time, the expected end is
            // worked out locally from the chosen duration.
            item.SoldOutUntil = result.IsSoldOut
                ? result.SoldOutUntil ?? MenuPause.ExpectedUntil(true, duration, DateTime.UtcNow)
                : null;
            StatusMessage = null;
            // The paused totals in the label changed, but no collection did, so the label is
            // announced by hand.
            OnPropertyChanged(nameof(MenuAvailabilityCountLabel));

            if (item is MenuAddonAvailability)
            {
                // Addons are re-read from the server after each change. Products update only on
                // the item itself.
                await RefreshMenuAddonsAsync();
            }
        }
        finally
        {
            _pausesInFlight.Remove(item.Id);
        }
    }

    public async Task RefreshMenuAddonsAsync()
    {
        if (_sessionService.StoreId is not { } storeId) return;

        var addons = await _deliveryService.GetMenuAddonAvailabilityAsync(storeId);
        // A null list means the server could not be reached. The previous list stays visible,
        // flagged as unavailable, apart from a list that is truly empty.
        if (addons is null)
        {
            AddonsUnavailable = true;
            return;
        }

        AddonsUnavailable = false;
        MenuAddons = new ObservableCollection<MenuAddonAvailability>(addons.Select(a => new MenuAddonAvailability(
            a.AddonId,
            a.Name,
            a.IsSoldOut
                ? a.SoldOutUntil ?? MenuPause.ExpectedUntil(true, MenuPauseDuration.Today, DateTime.UtcNow)
                : null,
            a.ProductCount)));
    }

    /// <summary>
    /// The count line for the tab that is showing, together with how many products and addons
    /// are paused.
    /// </summary>
    public string MenuAvailabilityCountLabel => IsAddonsTabSelected
        ? MenuPause.CountLabel(
            FilteredMenuAddons.Count,
            MenuAddons.Count,
            addonsTab: true,
            MenuProducts.Count(p => p.IsSoldOut),
            MenuAddons.Count(a => a.IsSoldOut))
        : MenuPause.CountLabel(
            FilteredMenuProducts.Count,
            MenuProducts.Count,
            addonsTab: false,
            MenuProducts.Count(p => p.IsSoldOut),
            MenuAddons.Count(a => a.IsSoldOut));

    partial void OnMenuProductsChanged(ObservableCollection<MenuProductAvailability> value) =>
        ApplyMenuFilter();

    partial void OnMenuAddonsChanged(ObservableCollection<MenuAddonAvailability> value) =>
        ApplyMenuFilter();

    partial void OnIsAddonsTabSelectedChanged(bool value) =>
        OnPropertyChanged(nameof(MenuAvailabilityCountLabel));

    partial void OnMenuSearchTextChanged(string? value) => ApplyMenuFilter();

    [RelayCommand] private void ShowMenuProductsTab() => IsAddonsTabSelected = false;

    [RelayCommand] private void ShowMenuAddonsTab() => IsAddonsTabSelected = true;

    /// <summary>
    /// Raised when the availability dialog is asked for, so the view can open it.
    /// </summary>
    public event EventHandler? MenuAvailabilityRequested;

    /// <summary>
    /// Raised when the availability dialog is closed, so the caller can hand its host back
    /// exactly as it was.
    /// </summary>
    public event EventHandler? MenuAvailabilityClosed;

    private void ApplyMenuFilter()
    {
        // A blank or whitespace-only search shows both full lists.
        var query = MenuSearchText?.Trim();

        IEnumerable<MenuProductAvailability> products = MenuProducts;
        IEnumerable<MenuAddonAvailability> addons = MenuAddons;
        if (!string.IsNullOrEmpty(query))
        {
            var tokens = TextSearch.Tokenize(query);
            products = products.Where(p => TextSearch.Matches(p.Name, tokens));
            addons = addons.Where(a => TextSearch.Matches(a.Name, tokens));
        }

        // New collections are assigned rather than edited in place, so each grid gets a single
        // reset notification.
        FilteredMenuProducts = new ObservableCollection<MenuProductAvailability>(products);
        FilteredMenuAddons = new ObservableCollection<MenuAddonAvailability>(addons);
        OnPropertyChanged(nameof(MenuAvailabilityCountLabel));
    }

    [RelayCommand] private void OpenMenuAvailability()
    {
        // Both lists are refreshed each time the dialog opens. Products come from the local cache,
        // and addons are read from the server without being awaited.
        RefreshMenuProducts();
        _ = RefreshMenuAddonsAsync();
        MenuAvailabilityRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand] private void CloseMenuAvailability()
    {
        // Clearing the search and going back to the products tab means the dialog opens in its
        // default state the next time.
        MenuSearchText = string.Empty;
        IsAddonsTabSelected = false;
        MenuAvailabilityClosed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand] private void ClearMenuSearch() => MenuSearchText = string.Empty;

    [RelayCommand]
    private Task Reject(DeliveryOrderDto? order) => ResolveAsync(order, DeliveryResolution.Reject);

    [RelayCommand]
    private Task CancelOrder(DeliveryOrderDto? order) => ResolveAsync(order, DeliveryResolution.Cancel);

    private async Task ResolveAsync(DeliveryOrderDto? order, DeliveryResolution resolution)
    {
        if (order is null || _sessionService.StoreId is not { } storeId) return;

        var allowed = resolution == DeliveryResolution.Reject
            ? DeliveryBoard.CanReject(order.Status)
            : DeliveryBoard.CanCancel(order.Status);
        // Statuses that cannot be rejected or cancelled return before any dialog, so the cashier
        // is never asked for a reason for nothing.
        if (!allowed) return;

        var reason = AskResolutionReason(order, resolution);
        // A null reason means the cashier backed out, and nothing is sent to the server.
        if (reason is null) return;

        IsBusy = true;
        try
        {
            var error = resolution == DeliveryResolution.Reject
                ? (await _deliveryService.RejectAsync(storeId, order.DeliveryOrderId, reason)).Item2
                : (await _deliveryService.CancelAsync(storeId, order.DeliveryOrderId, reason)).Item2;

            if (error is null)
            {
                StatusMessage = resolution == DeliveryResolution.Reject
                    ? $"Pedido #{order.DisplayId} recusado."
                    : $"Pedido #{order.DisplayId} cancelado.";

                // The detail view closes only for the order that was resolved, leaving another
                // selected order open.
                if (SelectedOrder?.DeliveryOrderId == order.DeliveryOrderId)
                {
                    SelectedOrder = null;
                }
            }
            else
            {
                StatusMessage = error;
            }

            // Re-polls on success or failure, so the board shows the server's real state either
            // way.
            await PollAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string? ShowResolutionDialog(DeliveryOrderDto order, DeliveryResolution resolution)
    {
        var dialog = new ResolveDeliveryOrderDialog(order, resolution);
        var owner = Application.Current?.MainWindow;
        // An owner is set only when the main window is visible, because a hidden window cannot own
        // a dialog.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;

        return dialog.ShowDialog() == true ? dialog.Reason : null;
    }
}
