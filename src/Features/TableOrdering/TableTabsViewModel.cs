using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;

namespace Brilalin.LordaZo.Features.TableOrdering;

/// <summary>
/// View model da tela "Mesas" no PDV.
/// Consulta as mesas abertas a cada 10s e guarda em memória (sem persistir).
/// </summary>
public partial class TableTabsViewModel : ObservableObject
{
    /// <summary>
    /// Ten seconds between polls; Start also polls once at once, so the first list does not wait a
    /// full interval.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly ITableOrderingService _tableOrderingService;
    private readonly ITableOrderIntakeService _intakeService;
    private readonly ISessionService _sessionService;
    private readonly IPrintService _printService;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Guards against overlapping polls: a Tick, Refresh or CancelTabAsync arriving while a poll
    /// awaits the service returns without doing anything.
    /// </summary>
    private bool _polling;
    private MediaPlayer? _chime;

    /// <summary>Mesas dispensadas nesta sessão (conta já fechada no PDV). Limpa quando o API deixa de devolver.</summary>
    private readonly HashSet<Guid> _hiddenTabIds = new();

    public ObservableCollection<TableTabCard> Tabs { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private int _openTabsCount;

    [ObservableProperty]
    private bool _isUnavailable;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>Verdadeiro quando a consulta respondeu e não há mesa em atendimento.</summary>
    public bool IsEmpty => OpenTabsCount == 0 && !IsUnavailable;

    /// <summary>Dispara o fechamento da conta.</summary>
    public Func<TableTabDto, Task>? BillRequestedHandler { get; set; }

    /// <summary>Dispara o cancelamento da mesa.</summary>
    public Func<TableTabDto, Task>? CancelRequestedHandler { get; set; }

    /// <summary>Sai da tela de mesas.</summary>
    public Action? BackRequestedHandler { get; set; }

    /// <summary>O módulo fica ligado quando a sessão tem o módulo de mesas ativo.</summary>
    public bool IsModuleEnabled => _sessionService.IsModuleEnabled("table-ordering");

    public TableTabsViewModel(
        ITableOrderingService tableOrderingService,
        ITableOrderIntakeService intakeService,
        ISessionService sessionService,
        IPrintService printService)
    {
        _tableOrderingService = tableOrderingService;
        _intakeService = intakeService;
        _sessionService = sessionService;
        _printService = printService;

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = PollInterval };
        // The DispatcherTimer raises Tick on the UI thread, so PollAsync can touch Tabs and bound
        // properties directly.
        _timer.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>Inicia a consulta periódica, se ainda não estiver rodando.</summary>
    public void Start()
    {
        // Calling Start twice would otherwise trigger an extra immediate poll.
        if (_timer.IsEnabled) return;

        _timer.Start();
        // Atualiza já ao abrir a tela.
        _ = PollAsync();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Atualiza a lista agora (botão Atualizar).</summary>
    [RelayCommand]
    public Task Refresh() => PollAsync();

    private async Task PollAsync()
    {
        // With the module off or no store or cash register in the session, the list is emptied and
        // the service is not called.
        if (!IsModuleEnabled || _sessionService.StoreId is not { } storeId || _sessionService.CashRegisterId is not { } cashRegisterId)
        {
            ClearTabs();
            return;
        }

        // Checked after the session test, so a disabled module still clears the list even while a
        // poll is running.
        if (_polling) return;
        _polling = true;

        try
        {
            List<TableTabDto> tabs;
            try
            {
                tabs = await _tableOrderingService.GetOpenTabsAsync(storeId);

                // A null list means the query did not answer; the previous cards stay and IsEmpty
                // turns false, so "no tables" is not shown.
                if (tabs is null)
                {
                    IsUnavailable = true;
                    // IsEmpty depends on IsUnavailable, which does not notify for it.
                    OnPropertyChanged(nameof(IsEmpty));
                    return;
                }

                IsUnavailable = false;

                var returned = tabs.Select(t => t.TabId).ToHashSet();
                // A hidden id is dropped once the API stops returning that tab; if the same id
                // came back later it would be shown again.
                _hiddenTabIds.RemoveWhere(id => !returned.Contains(id));

                // Hidden tabs are filtered only from the display; the intake service still
                // receives the full list below.
                ShowTabs(tabs.Where(t => !_hiddenTabIds.Contains(t.TabId)).ToList());

                // Runs after ShowTabs so MarkAcknowledged finds the freshly built cards; the chime
                // plays once per poll however many orders were confirmed.
                var newlyConfirmed = await _intakeService.ProcessAsync(tabs);
                if (newlyConfirmed.Count > 0)
                {
                    PlayChime();
                    MarkAcknowledged(newlyConfirmed);
                }
            }
            catch (Exception)
            {
                // Falha na atualização: mantém a lista anterior na tela e tenta de novo no próximo ciclo.
                return;
            }
        }
        finally
        {
            _polling = false;
        }
    }

    private void ShowTabs(List<TableTabDto> tabs)
    {
        // The cards are rebuilt on every poll, so IsAcknowledged is carried over from the previous
        // cards; orders confirmed in this poll are marked afterwards.
        var acknowledged = Tabs.SelectMany(t => t.Orders).Where(o => o.IsAcknowledged).Select(o => o.Dto.OrderId).ToList();
        Tabs.Clear();
        foreach (var tab in tabs.OrderBy(t => t.TableNumber))
            Tabs.Add(new TableTabCard(tab));
        MarkAcknowledged(acknowledged);

        OpenTabsCount = Tabs.Count;
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void MarkAcknowledged(IReadOnlyList<Guid> orderIds)
    {
        foreach (var order in Tabs.SelectMany(t => t.Orders).Where(o => orderIds.Contains(o.Dto.OrderId)))
            order.IsAcknowledged = true;
    }

    private void ClearTabs()
    {
        // Skips the Clear and change notifications when the list is already empty.
        if (Tabs.Count == 0 && OpenTabsCount == 0) return;
        Tabs.Clear();
        OpenTabsCount = 0;
    }

    /// <summary>Caixa liberado: reinicia o recebimento de pedidos e limpa as mesas dispensadas.</summary>
    public void OnCashRegisterReleased()
    {
        // Resets intake and hidden tabs so a new cash register starts without state from the
        // previous one.
        _intakeService.Reset();
        _hiddenTabIds.Clear();
        ClearTabs();
    }

    /// <summary>Some o card na hora e registra o fechamento da mesa no servidor.</summary>
    public async Task RecordBillAsync(TableSaleLink link, Guid saleOrderId)
    {
        // Hidden before the server call, so a poll finishing meanwhile does not put the card back;
        // it stays hidden until the API stops returning the tab or the cash register is released.
        _hiddenTabIds.Add(link.TableTabId);

        var card = Tabs.FirstOrDefault(t => t.TabId == link.TableTabId);
        if (card is not null)
        {
            Tabs.Remove(card);
            OpenTabsCount = Tabs.Count;
        }

        // Without a store the card is still hidden locally but nothing is sent to the server.
        if (_sessionService.StoreId is not { } storeId) return;

        await _tableOrderingService.BillAsync(storeId, link.TableTabId, saleOrderId, link.TableOrderIds);
    }

    /// <summary>Monta o carrinho da mesa.</summary>
    public Task<TableCartResult> BuildCartAsync(TableTabDto tab) => _tableOrderingService.BuildCartAsync(tab);

    /// <summary>Cancela a mesa no servidor e atualiza a lista. <c>null</c> em caso de sucesso, senão a mensagem de erro.</summary>
    public async Task<string?> CancelTabAsync(Guid tabId, string reason, string leaderPin)
    {
        if (_sessionService.StoreId is not { } storeId) return "Loja não identificada.";

        IsBusy = true;
        try
        {
            var (_, error) = await _tableOrderingService.CancelAsync(storeId, tabId, reason, leaderPin);
            // Refreshes only on success; if a poll is already running this call returns at once
            // and the list updates on the next cycle.
            if (error is null) await PollAsync();

            return error;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Bill(TableTabCard? card)
    {
        if (card is null || BillRequestedHandler is null) return;
        await BillRequestedHandler(card.Dto);
    }

    [RelayCommand]
    private async Task CancelTab(TableTabCard? card)
    {
        if (card is null || CancelRequestedHandler is null) return;
        await CancelRequestedHandler(card.Dto);
    }

    [RelayCommand]
    private void Back() => BackRequestedHandler?.Invoke();

    [RelayCommand]
    private async Task Reprint(TableOrderCard? order)
    {
        if (order is null) return;

        try
        {
            var ticket = TableOrderIntake.BuildTicket(order.Dto, _sessionService.StoreName);
            // A false result and an exception show different messages; a successful print clears
            // any previous message.
            var printed = await _printService.PrintKitchenTicketAsync(ticket, true);
            StatusMessage = printed ? null : "Não foi possível imprimir a comanda. Confira a impressora do terminal.";
        }
        catch (Exception)
        {
            StatusMessage = "Não foi possível imprimir a comanda.";
        }
    }

    private void PlayChime()
    {
        try
        {
            // The player is created once and reused; if the sound file is missing nothing plays
            // and the file is checked again on the next chime.
            if (_chime is null)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sounds", "received-order.mp3");
                if (!File.Exists(path)) return;

                _chime = new MediaPlayer();
                _chime.Open(new Uri(path));
            }

            // Rewinds to the start so a chime during playback restarts instead of being ignored.
            _chime.Stop();
            _chime.Position = TimeSpan.Zero;
            _chime.Play();
        }
        catch (Exception)
        {
            // Som não pode travar a atualização da lista.
        }
    }
}

/// <summary>Uma mesa em atendimento, para a grade da tela "Mesas".</summary>
public sealed class TableTabCard
{
    public TableTabCard(TableTabDto dto)
    {
        Dto = dto;
        // Only sent orders appear, oldest first; CanBill depends on this filtered list, not on
        // every order in the Dto.
        Orders = dto.Orders.Where(o => o.IsSent).OrderBy(o => o.CreatedAt).Select(o => new TableOrderCard(o)).ToList();
    }

    public TableTabDto Dto { get; }

    public Guid TabId => Dto.TabId;

    public string Title => "Mesa " + Dto.TableNumber.ToString(CultureInfo.InvariantCulture);

    public string OpenedText => $"Aberta às {Dto.OpenedAt.ToLocalTime():HH:mm}";

    /// <summary>
    /// Currency is always formatted as pt-BR, whatever the machine's culture.
    /// </summary>
    public string TotalText => Dto.ItemsTotal.ToString("C", CultureInfo.GetCultureInfo("pt-BR"));

    public List<TableOrderCard> Orders { get; }

    public bool CanBill => Orders.Count > 0;
}

/// <summary>Um pedido (rodada) dentro de uma mesa.</summary>
public sealed partial class TableOrderCard : ObservableObject
{
    public TableOrderCard(TableOrderDto dto)
    {
        Dto = dto;
        Lines = dto.Items.Select(DescribeItem).ToList();
    }

    public TableOrderDto Dto { get; }

    public string Header => $"Pedido {TableOrderIntake.ShortId(Dto.OrderId)} - {Dto.CreatedAt.ToLocalTime():HH:mm}";

    public List<string> Lines { get; }

    public string? Note => string.IsNullOrWhiteSpace(Dto.Note) ? null : "Obs: " + Dto.Note.Trim();

    public bool HasNote => Note is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AckText))]
    private bool _isAcknowledged;

    public string AckText => IsAcknowledged ? "Confirmado" : "Aguardando confirmação";

    private static string DescribeItem(TableOrderItemDto item)
    {
        // Quantity uses the invariant culture, e.g. 2 with summary "sem gelo" gives "2x Suco (sem
        // gelo)".
        var line = item.Quantity.ToString(CultureInfo.InvariantCulture) + "x " + item.ProductName;
        if (!string.IsNullOrWhiteSpace(item.Summary))
            line += " (" + item.Summary.Trim() + ")";
        if (!string.IsNullOrWhiteSpace(item.Note))
            line += " | Obs: " + item.Note.Trim();
        return line;
    }
}
