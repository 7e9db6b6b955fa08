/*
 * Backs a history screen that reads up to 500 locally stored events, turns each into an
 * EventLogItem with a derived sync status and a pretty-printed payload, and tallies how many are
 * synced, failed or pending. It also shows session and token timing details, read from
 * TokenStorage, ApiClient and the session service. These are filled once in the constructor and
 * again whenever the refresh command runs. A separate command asks the print service to open the
 * cash drawer and reports the outcome in a message box. EventLogItem holds the raw event fields
 * and computes the display strings the view binds to.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.History;

public partial class EventLogViewModel : ObservableObject
{
    /// <summary>
    /// Injected dependencies, assigned only in the constructor.
    /// </summary>
    private readonly ILocalEventRepository _localEventRepository;
    private readonly ApiClient _apiClient;
    private readonly TokenStorage _tokenStorage;
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;

    /// <summary>
    /// The toolkit generates an async OpenCashDrawerCommand from this method. The boolean returned
    /// by the print service is the only thing that decides between the information and the warning
    /// dialog.
    /// </summary>
    [RelayCommand]
    private async Task OpenCashDrawerAsync()
    {
        var success = await _printService.OpenCashDrawerAsync();

        if (success)
        {
            System.Windows.MessageBox.Show(
                "Comando de abertura enviado para a impressora.",
                "Gaveta de dinheiro",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        else
        {
            System.Windows.MessageBox.Show(
                "Não foi possível abrir a gaveta. Verifique se a impressora está configurada e conectada.",
                "Gaveta de dinheiro",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises PropertyChanged
    /// when its value changes.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// HasSelectedEvent has no backing field, so this attribute is what makes bindings re-read it
    /// when the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedEvent))]
    private EventLogItem? _selectedEvent;

    /// <summary>
    /// Setting TotalEvents also notifies HasEvents, which is computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEvents))]
    private int _totalEvents;

    [ObservableProperty]
    private int _pendingSyncCount;

    [ObservableProperty]
    private int _failedSyncCount;

    [ObservableProperty]
    private int _syncedCount;

    // Token Debug Info
    [ObservableProperty]
    private string _loggedUser = "—";

    [ObservableProperty]
    private string _tokenExpiresAt = "—";

    [ObservableProperty]
    private string _lastRefresh = "—";

    [ObservableProperty]
    private string _nextRefresh = "—";

    /// <summary>
    /// Shared across all mapped events. WriteIndented is what makes MapEventToItem's
    /// re-serialization produce multi-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public bool HasSelectedEvent => SelectedEvent != null;
    public bool HasEvents => TotalEvents > 0;

    public ObservableCollection<EventLogItem> Events { get; } = new();

    /// <summary>
    /// Token info is loaded here, so the debug fields show real values before any command runs.
    /// </summary>
    public EventLogViewModel(
        ILocalEventRepository localEventRepository,
        ApiClient apiClient,
        TokenStorage tokenStorage,
        ISessionService sessionService,
        IPrintService printService)
    {
        _localEventRepository = localEventRepository;
        _apiClient = apiClient;
        _tokenStorage = tokenStorage;
        _sessionService = sessionService;
        _printService = printService;

        // Carrega info de token ao inicializar
        RefreshTokenDebugInfo();
    }

    /// <summary>
    /// Exposed as RefreshTokenDebugInfoCommand and also called from the constructor. Any missing
    /// value is shown as a dash or a fallback text rather than left blank.
    /// </summary>
    [RelayCommand]
    private void RefreshTokenDebugInfo()
    {
        // Usuário logado
        LoggedUser = _sessionService.CashierName ?? "—";

        // Token expiration
        var (_, _, expiresAt) = _tokenStorage.LoadTokens();
        // The stored expiry is compared with DateTime.UtcNow, so it is treated as UTC and only
        // converted to local time for display.
        if (expiresAt.HasValue)
        {
            var localExpiry = expiresAt.Value.ToLocalTime();
            var timeUntilExpiry = expiresAt.Value - DateTime.UtcNow;
            // Hours and Minutes are components, not totals, so whole days are dropped. For
            // example, 1h30m left gives "(1h 30min restantes)", and 25h left shows as 1h. A zero
            // or negative remainder is labelled expired.
            TokenExpiresAt = timeUntilExpiry > TimeSpan.Zero
                ? $"{localExpiry:HH:mm:ss} ({timeUntilExpiry.Hours}h {timeUntilExpiry.Minutes}min restantes)"
                : $"{localExpiry:HH:mm:ss} (EXPIRADO)";
        }
        else
        {
            TokenExpiresAt = "—";
        }

        // Último refresh executado
        LastRefresh = _apiClient.LastTokenRefreshAt?.ToString("HH:mm:ss") ?? "Nenhum refresh ainda";

        // Próximo refresh agendado
        NextRefresh = _apiClient.NextTokenRefreshAt?.ToString("HH:mm:ss") ?? "Não agendado";
    }

    /// <summary>
    /// Public and also exposed as LoadEventsCommand. It replaces the whole list on every call.
    /// </summary>
    [RelayCommand]
    public async Task LoadEventsAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            // The list is cleared before the fetch, so a failed load leaves it empty while the
            // error message is shown.
            Events.Clear();

            // The repository returns at most 500 events. Counts and the total therefore describe
            // only that slice.
            var events = await _localEventRepository.GetAllEventsAsync(limit: 500);

            var pending = 0;
            var failed = 0;
            var synced = 0;

            foreach (var evt in events)
            {
                var item = MapEventToItem(evt);
                Events.Add(item);

                // Any status other than Synced or Failed is counted as pending.
                if (item.SyncStatus == SyncStatus.Synced)
                    synced++;
                else if (item.SyncStatus == SyncStatus.Failed)
                    failed++;
                else
                    pending++;
            }

            // The counters are written only after the loop completes, so a failure partway through
            // does not update them.
            TotalEvents = Events.Count;
            PendingSyncCount = pending;
            FailedSyncCount = failed;
            SyncedCount = synced;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao carregar eventos: {ex.Message}";
        }
        finally
        {
            // Runs on both success and error, so the loading indicator always clears.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Pure mapping with no instance state, which is why it is static.
    /// </summary>
    private static EventLogItem MapEventToItem(Core.Data.Entities.LocalEvent evt)
    {
        // Determina o status baseado em RetryCount e SyncedAt
        SyncStatus syncStatus;
        // A set SyncedAt takes precedence: an event that needed retries but later synced is
        // Synced. Only unsynced events whose RetryCount has reached the guard's limit count as
        // Failed.
        if (evt.SyncedAt != null)
        {
            syncStatus = SyncStatus.Synced;
        }
        else if (evt.RetryCount >= Core.Services.PendingSalesGuard.MaxSyncRetryCount)
        {
            syncStatus = SyncStatus.Failed;
        }
        else
        {
            syncStatus = SyncStatus.Pending;
        }

        // Formata o Payload como JSON indentado; se não for JSON válido, usa o payload original
        string validatedPayload;
        // Parses the payload into a JsonElement and serializes it back indented. Any exception,
        // including on non-JSON text, keeps the stored payload unchanged.
        try
        {
            var jsonElement = JsonSerializer.Deserialize<JsonElement>(evt.Payload, JsonOptions);
            validatedPayload = JsonSerializer.Serialize(jsonElement, JsonOptions);
        }
        catch
        {
            validatedPayload = evt.Payload;
        }

        // All timestamps are converted to local time here, so the item's formatted properties need
        // no further conversion.
        return new EventLogItem
        {
            EventId = evt.EventId,
            AggregateId = evt.AggregateId,
            AggregateType = evt.AggregateType,
            EventType = evt.EventType,
            OccurredAt = evt.OccurredAt.ToLocalTime(),
            SyncedAt = evt.SyncedAt?.ToLocalTime(),
            DeviceId = evt.DeviceId,
            StoreId = evt.StoreId,
            CashRegisterId = evt.CashRegisterId,
            RetryCount = evt.RetryCount,
            LastRetryAt = evt.LastRetryAt?.ToLocalTime(),
            LastErrorMessage = evt.LastErrorMessage,
            RawPayload = validatedPayload,
            SyncStatus = syncStatus
        };
    }
}

/// <summary>
/// A display model for one event. Every computed property is derived on read from the settable
/// fields.
/// </summary>
public class EventLogItem
{
    public string EventId { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    public DateTime? SyncedAt { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string CashRegisterId { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    public DateTime? LastRetryAt { get; set; }
    public string? LastErrorMessage { get; set; }
    public string RawPayload { get; set; } = string.Empty;
    public SyncStatus SyncStatus { get; set; }

    /// <summary>
    /// Truncated to the first 8 characters. For example, a 36-character GUID string shows only its
    /// leading block, while shorter ids pass through unchanged.
    /// </summary>
    public string ShortEventId => EventId.Length > 8 ? EventId[..8] : EventId;
    public string ShortAggregateId => AggregateId.Length > 8 ? AggregateId[..8] : AggregateId;
    public string TimeFormatted => OccurredAt.ToString("HH:mm:ss");
    public string FullDateFormatted => OccurredAt.ToString("dd/MM/yyyy HH:mm:ss");

    /// <summary>
    /// Known event types get a Portuguese label. Cash movements take their label from the payload,
    /// and any other type is shown as its raw name.
    /// </summary>
    public string EventTypeDisplay => EventType switch
    {
        "OrderCreated" => "Pedido Criado",
        "OrderCancelled" => "Pedido Cancelado",
        "CashRegisterOpened" => "Caixa Aberto",
        "CashRegisterClosed" => "Caixa Fechado",
        "TerminalAttached" => "Terminal Anexado",
        "TerminalDetached" => "Terminal Desanexado",
        "CashMovementRecorded" => CashMovementLabel(RawPayload),
        _ => EventType
    };

    public string EventTypeIcon => EventType switch
    {
        "OrderCreated" => "🛒",
        "OrderCancelled" => "🚫",
        "CashRegisterOpened" => "💰",
        "CashRegisterClosed" => "🔒",
        "TerminalAttached" => "🔗",
        "TerminalDetached" => "⛓",
        "CashMovementRecorded" => "💵",
        _ => "📋"
    };

    /// <summary>
    /// Scans the root object for the first property named "Type", in any letter case, whose value
    /// is a string, and hands that string to CashMovementRules.TypeLabel. For example, {"type":"x"}
    /// matches. A non-object root, no such property, a non-string value or malformed JSON all fall
    /// through to the generic label.
    /// </summary>
    internal static string CashMovementLabel(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "Type", StringComparison.OrdinalIgnoreCase) &&
                        prop.Value.ValueKind == JsonValueKind.String)
                    {
                        return Core.Models.CashRegister.CashMovementRules.TypeLabel(prop.Value.GetString());
                    }
                }
            }
        }
        catch (JsonException) { }
        return "Sangria / Suprimento";
    }

    /// <summary>
    /// Failed includes the retry count, e.g. "Falhou (5x)" when RetryCount is 5.
    /// </summary>
    public string SyncStatusText => SyncStatus switch
    {
        SyncStatus.Synced => "Sincronizado",
        SyncStatus.Pending => "Pendente",
        SyncStatus.Failed => $"Falhou ({RetryCount}x)",
        _ => "Desconhecido"
    };

    public string SyncStatusIcon => SyncStatus switch
    {
        SyncStatus.Synced => "✅",
        SyncStatus.Pending => "🔄",
        SyncStatus.Failed => "❌",
        _ => "❓"
    };

    /// <summary>
    /// Both formatters show a dash when the timestamp is null.
    /// </summary>
    public string SyncedAtFormatted => SyncedAt?.ToString("dd/MM/yyyy HH:mm:ss") ?? "—";
    public string LastRetryAtFormatted => LastRetryAt?.ToString("dd/MM/yyyy HH:mm:ss") ?? "—";
}
