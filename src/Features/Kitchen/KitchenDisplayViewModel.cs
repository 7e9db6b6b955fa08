using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Kitchen;
using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Kitchen;

/// <summary>Drives the kitchen display: polling, filter, column cards and the per-card actions.</summary>
public partial class KitchenDisplayViewModel : ObservableObject
{
    // How long a new ticket stays highlighted.
    private static readonly TimeSpan HighlightFor = TimeSpan.FromSeconds(60);

    private readonly IKitchenDisplayService _kitchenService;
    private readonly ISessionService _sessionService;
    private readonly Func<DateTime> _utcNow;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    // Previous-poll snapshot used to detect genuinely new PENDING arrivals. Null until the first poll,
    // so opening the screen on a lunch-rush board doesn't ring or pop 40 highlights.
    private List<KitchenTicketDto>? _previous;
    /// <summary>
    /// Maps a ticket id to the local time it first showed up as a new arrival; entries older than
    /// HighlightFor are pruned in Render.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _newSince = new();
    /// <summary>
    /// Tickets with a move or dismiss in flight. Add returning false is what turns a double tap on
    /// the same card into a no-op.
    /// </summary>
    private readonly HashSet<Guid> _busyTickets = new();

    // The poll-to-poll set/diff is in KitchenBoard; what stays here is just IO, the dispatcher and the animations.
    private List<KitchenTicketDto> _tickets = new();
    /// <summary>
    /// Server time minus local time from the last successful poll, passed to every card so elapsed
    /// timers follow the server's clock rather than this machine's.
    /// </summary>
    private TimeSpan _clockOffset = TimeSpan.Zero;
    // What the UI currently shows. Re-rendering only when this changes keeps polling silent on a
    // quiet screen, which is what a counter posting orders for hours needs.
    private string? _renderedSignature;
    /// <summary>
    /// Guards against overlapping polls: a slow request plus the next timer tick, or Refresh, must
    /// not run two fetches at once.
    /// </summary>
    private bool _polling;
    // Created on the UI thread the first time a chime is played (Render always runs on the dispatcher).
    private System.Windows.Media.MediaPlayer? _chime;

    public KitchenDisplayViewModel(IKitchenDisplayService kitchenService, ISessionService sessionService)
        : this(kitchenService, sessionService, () => DateTime.UtcNow)
    {
    }

    // Internal seam so the skew-corrected elapsed-time clock is unit-testable.
    internal KitchenDisplayViewModel(IKitchenDisplayService kitchenService, ISessionService sessionService, Func<DateTime> utcNow)
    {
        _kitchenService = kitchenService;
        _sessionService = sessionService;
        _utcNow = utcNow;

        foreach (var (status, title) in KitchenBoard.Columns)
        {
            Columns.Add(new KitchenColumnView(status, title, AccentOf(status)));
        }

        foreach (var (key, label) in KitchenBoard.SourceFilters)
        {
            Filters.Add(new KitchenFilterChip(key, label) { IsSelected = key == "all" });
        }

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = KitchenBoard.PollInterval };
        _timer.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>The board columns in operational order (the cancelled lane and the recently-delivered stack are separate).</summary>
    public ObservableCollection<KitchenColumnView> Columns { get; } = new();

    public ObservableCollection<KitchenFilterChip> Filters { get; } = new();

    public ObservableCollection<KitchenTicketCard> Cancelled { get; } = new();

    public ObservableCollection<KitchenTicketCard> Delivered { get; } = new();

    [ObservableProperty]
    private string _filter = "all";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    private bool _isUnavailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    private bool _hasLoaded;

    [ObservableProperty]
    private bool _isDeliveredOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    public bool HasCancelled => Cancelled.Count > 0;

    public int DeliveredCount => Delivered.Count;

    public bool HasDelivered => Delivered.Count > 0;

    public string StoreName => _sessionService.StoreName ?? string.Empty;

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>True once the board has loaded without falling over - the live board is hidden behind the unavailable state otherwise.</summary>
    public bool IsLive => HasLoaded && !IsUnavailable;

    /// <summary>Invoked by the shell; the screen only knows how to ask for it.</summary>
    public Action? BackRequestedHandler { get; set; }

    /// <summary>Whether this workstation is handed the module.</summary>
    public bool IsModuleEnabled => _sessionService.IsModuleEnabled("kitchen-display");

    /// <summary>
    /// Begins polling and keeps the display awake for the screen's lifetime.
    /// </summary>
    public void Start()
    {
        OnPropertyChanged(nameof(StoreName));
        // Start can be called again when the screen is reshown; the early return stops a second
        // keep-awake Enable and a duplicate timer run. StoreName is raised first so it updates
        // either way.
        if (_timer.IsEnabled)
        {
            return;
        }

        // Reset so the first poll after a restart is treated as a baseline, with no chime and no
        // highlights.
        _previous = null;
        StatusMessage = null;
        _timer.Start();
        DisplayKeepAwake.Enable();
        _ = PollAsync();
    }

    /// <summary>Stops polling and releases the keep-awake.</summary>
    public void Stop()
    {
        // Only undo what Start did, so Disable is never called without a matching Enable.
        if (!_timer.IsEnabled)
        {
            return;
        }

        _timer.Stop();
        DisplayKeepAwake.Disable();
        IsDeliveredOpen = false;
    }

    [RelayCommand]
    public Task Refresh() => PollAsync();

    [RelayCommand]
    private void Back() => BackRequestedHandler?.Invoke();

    partial void OnFilterChanged(string value)
    {
        foreach (var chip in Filters)
        {
            chip.IsSelected = chip.Key == value;
        }

        // Re-render from the held snapshot rather than waiting for the next poll, so the filter feels instant.
        Render();
    }

    [RelayCommand]
    private void SelectFilter(string key) => Filter = key;

    [RelayCommand]
    private void OpenDelivered() => IsDeliveredOpen = true;

    [RelayCommand]
    private void CloseDelivered() => IsDeliveredOpen = false;

    [RelayCommand]
    private async Task Move(KitchenCardAction action)
    {
        if (action is null || _sessionService.StoreId is not Guid storeId)
        {
            return;
        }

        var ticket = action.Card.Dto;
        // Claim the ticket before awaiting; the finally always releases it, so a failed call
        // cannot leave the card locked.
        if (!_busyTickets.Add(ticket.TicketId))
        {
            return;
        }

        action.Card.IsBusy = true;
        try
        {
            var (returned, message) = await _kitchenService.ChangeStatusAsync(storeId, ticket.TicketId, ticket.Status, action.To);
            // A null ticket means the server refused the change. Re-polling replaces the stale
            // local status with the server's view.
            if (returned is null)
            {
                StatusMessage = message;
                await PollAsync();
                return;
            }

            StatusMessage = null;
            // A ticket the staff has just acted on is no longer new, so its highlight ends at once
            // instead of after the full minute.
            _newSince.Remove(returned.TicketId);
            // Patch the held snapshot with the server's copy so the card moves now, without
            // waiting for the next poll.
            _tickets = KitchenBoard.ApplyTicket(_tickets, returned, dismissed: false);
            Render();
        }
        finally
        {
            _busyTickets.Remove(ticket.TicketId);
            action.Card.IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Dismiss(KitchenTicketCard? card)
    {
        if (card is null || _sessionService.StoreId is not Guid storeId)
        {
            return;
        }

        if (!_busyTickets.Add(card.Dto.TicketId))
        {
            return;
        }

        card.IsBusy = true;
        try
        {
            var (returned, message) = await _kitchenService.DismissAsync(storeId, card.Dto.TicketId);
            if (returned is null)
            {
                StatusMessage = message;
                await PollAsync();
                return;
            }

            StatusMessage = null;
            _tickets = KitchenBoard.ApplyTicket(_tickets, returned, dismissed: true);
            Render();
        }
        finally
        {
            _busyTickets.Remove(card.Dto.TicketId);
            card.IsBusy = false;
        }
    }

    private async Task PollAsync()
    {
        // Losing the module or the store mid-session stops the timer and releases keep-awake
        // rather than polling blindly.
        if (!IsModuleEnabled || _sessionService.StoreId is not Guid storeId)
        {
            Stop();
            return;
        }

        if (_polling)
        {
            return;
        }

        _polling = true;
        try
        {
            var board = await _kitchenService.GetBoardAsync(storeId);
            if (board is null)
            {
                // HasLoaded is left as it was, so a board that loaded once is hidden behind the
                // unavailable state until a later poll succeeds.
                IsUnavailable = true;
                return;
            }

            IsUnavailable = false;
            HasLoaded = true;

            // One timestamp is used both for the clock offset and for the arrival times, so they
            // agree.
            var now = _utcNow();
            _clockOffset = KitchenBoard.ClockOffset(board.ServerTime, now);

            var arrivals = KitchenBoard.NewTicketIds(_previous, board.Tickets);
            foreach (var id in arrivals)
            {
                // Indexer assignment rather than Add, so an id reported again simply restarts its
                // highlight instead of throwing.
                _newSince[id] = now;
            }

            _previous = board.Tickets;
            _tickets = board.Tickets;
            Render();

            // The chime plays after Render so the sound never comes before the card is on screen;
            // at most one chime plays per poll, whatever the number of arrivals.
            if (arrivals.Count > 0)
            {
                PlayChime();
            }
        }
        catch (Exception)
        {
            // Best-effort by contract; the next tick tries again. The cards already on screen stay put.
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>Rebuilds the columns and the cancelled/delivered lanes from the held snapshot.</summary>
    private void Render()
    {
        var now = _utcNow();

        // Drop highlights that have aged out, so the next render stops treating those tickets as new.
        foreach (var id in _newSince.Where(p => now - p.Value >= HighlightFor).Select(p => p.Key).ToList())
        {
            _newSince.Remove(id);
        }

        // Only tickets still Pending are highlighted; a new ticket moved onward loses the glow
        // even inside the minute.
        var highlighted = _tickets.Where(t => t.Status == "Pending" && _newSince.ContainsKey(t.TicketId))
            .Select(t => t.TicketId)
            .ToHashSet();

        var counts = KitchenBoard.CountBySource(_tickets);
        foreach (var chip in Filters)
        {
            chip.Count = counts.TryGetValue(chip.Key, out var n) ? n : 0;
        }

        // The signature ignores the elapsed clock, so polling an unchanged board cannot flicker the screen.
        var signature = KitchenBoard.Signature(_tickets, Filter) + "#" + string.Join(",", highlighted.OrderBy(id => id));

        if (signature == _renderedSignature)
        {
            // In sync: only the elapsed timers move, so update the cards in place.
            foreach (var card in AllCards())
            {
                card.RefreshElapsed(now, _clockOffset);
            }

            return;
        }

        _renderedSignature = signature;

        foreach (var column in Columns)
        {
            Fill(column.Tickets, KitchenBoard.ColumnTickets(_tickets, column.Status, Filter), highlighted, now);
            column.NotifyCount();
        }

        Fill(Cancelled, KitchenBoard.CancelledTickets(_tickets, Filter), highlighted, now);
        // The delivered stack ignores the source filter, unlike the columns and the cancelled
        // lane.
        Fill(Delivered, KitchenBoard.RecentlyDelivered(_tickets), highlighted, now);

        OnPropertyChanged(nameof(HasCancelled));
        OnPropertyChanged(nameof(DeliveredCount));
        OnPropertyChanged(nameof(HasDelivered));
    }

    private void Fill(ObservableCollection<KitchenTicketCard> target, List<KitchenTicketDto> tickets,
        HashSet<Guid> highlighted, DateTime now)
    {
        // Cards are rebuilt from scratch. Busy flags on the old card objects are not carried over.
        target.Clear();
        foreach (var ticket in tickets)
        {
            var card = new KitchenTicketCard(ticket, highlighted.Contains(ticket.TicketId));
            card.RefreshElapsed(now, _clockOffset);
            target.Add(card);
        }
    }

    private IEnumerable<KitchenTicketCard> AllCards() =>
        Columns.SelectMany(c => c.Tickets).Concat(Cancelled).Concat(Delivered);

    /// <summary>
    /// The first two values are resource keys and the fallback is a literal colour, so whatever
    /// consumes Accent must accept both forms.
    /// </summary>
    private static string AccentOf(string status) => status switch
    {
        "Pending" => "Accent500Brush",
        "Preparing" => "Primary500Brush",
        _ => "#22C55E",
    };

    /// <summary>The new-order chime. A missing sound file and a playback failure are both swallowed, so a counter with audio turned off still gets the highlights.</summary>
    private void PlayChime()
    {
        try
        {
            // The player is created lazily and kept. A missing file leaves it null, so the check
            // runs again on each later chime.
            if (_chime is null)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sounds", "received-order.mp3");
                if (!File.Exists(path))
                {
                    return;
                }

                _chime = new System.Windows.Media.MediaPlayer();
                _chime.Open(new Uri(path));
            }

            // Rewinding before Play lets a chime sound again even if the previous one has not
            // finished.
            _chime.Stop();
            _chime.Position = TimeSpan.Zero;
            _chime.Play();
        }
        catch (Exception)
        {
            // Audio is best-effort: a new order with a broken player still lands as a card.
        }
    }
}
