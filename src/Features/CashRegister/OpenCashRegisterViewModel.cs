/*
 * View model for the start-of-shift choice between joining another terminal's open cash register
 * and opening a new one. LoadOpenCashRegistersAsync fills the list with the store's open registers
 * that belong to other terminals, and JoinCashRegister attaches this terminal to the selected one.
 * OpenCashRegister first tries to push this terminal's pending sync events, then asks the server
 * to open a register. When the server returns nothing, it falls back to a register already open
 * for this terminal. Both success paths write the register id, ownership and owner into the
 * session and into CashRegisterStorage. Only a newly opened register publishes a
 * CashRegisterOpened event.
 */
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Collections.ObjectModel;

namespace Brilalin.LordaZo.Features.CashRegister;

public partial class OpenCashRegisterViewModel : ObservableObject
{
    private readonly ICashRegisterService _cashRegisterService;
    private readonly ISessionService _sessionService;
    private readonly IEventPublisher _eventPublisher;
    private readonly CashRegisterStorage _cashRegisterStorage;
    /// <summary>
    /// This field and the repository below are optional, and if either one is missing the
    /// pending-event check before opening is skipped.
    /// </summary>
    private readonly ISyncService? _syncService;
    private readonly ILocalEventRepository? _localEventRepository;
    /// <summary>
    /// Confirmação de abrir com eventos pendentes. Retorna true para abrir mesmo
    /// assim, false para cancelar a abertura. Injetável para testes.
    /// </summary>
    private readonly Func<int, bool> _confirmOpenWithPendingEvents;

    public ObservableCollection<OpenCashRegisterSummaryResponse> OpenCashRegisters { get; } = new();

    [ObservableProperty]
    private decimal _initialCashAmount;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private OpenCashRegisterSummaryResponse? _selectedCashRegister;

    /// <summary>
    /// Set only by a load that gets a non-empty answer from the server.
    /// </summary>
    [ObservableProperty]
    private bool _hasOpenCashRegisters;

    public OpenCashRegisterViewModel(
        ICashRegisterService cashRegisterService,
        ISessionService sessionService,
        IEventPublisher eventPublisher,
        CashRegisterStorage cashRegisterStorage,
        ISyncService? syncService = null,
        ILocalEventRepository? localEventRepository = null,
        Func<int, bool>? confirmOpenWithPendingEvents = null,
        CashFloatStorage? cashFloatStorage = null)
    {
        _cashRegisterService = cashRegisterService;
        _sessionService = sessionService;
        _eventPublisher = eventPublisher;
        _cashRegisterStorage = cashRegisterStorage;
        _syncService = syncService;
        _localEventRepository = localEventRepository;
        // WHY: decisão de UI fica injetável para o VM continuar testável sem
        // MessageBox.
        _confirmOpenWithPendingEvents = confirmOpenWithPendingEvents ?? ConfirmWithMessageBox;
        // WHY: o último fundo de troco salvo neste terminal é pré-preenchido.
        // O usuário ainda confirma e pode sobrescrever o valor.
        var lastFloat = cashFloatStorage?.Load();
        // With no storage, or when nothing has been saved yet, the amount stays at its default of
        // zero.
        if (lastFloat.HasValue)
            InitialCashAmount = lastFloat.Value;
    }

    /// <summary>
    /// Pergunta ao operador se o caixa deve ser aberto mesmo com eventos deste
    /// terminal que ainda não chegaram ao servidor.
    /// </summary>
    private static bool ConfirmWithMessageBox(int pendingCount)
    {
        // No is the default result, so only an explicit Yes lets the opening go ahead.
        return MessageBox.Show(
            $"{pendingCount} evento(s) deste terminal ainda não chegaram ao servidor. " +
            "Se entre eles houver o fechamento ou o desvínculo de um caixa anterior, o servidor pode recusar " +
            "esta abertura até eles sincronizarem.\n\nAbrir mesmo assim?",
            "Eventos pendentes",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Retorna true se a abertura pode seguir. Só confere quando online, com
    /// repositório e sync disponíveis e havia algo pendente; nesse caso força
    /// o push e, se algo continuar pendente, pergunta ao operador.
    /// </summary>
    private async Task<bool> EnsureBacklogPushedAsync()
    {
        // Offline, or without sync support, the check is skipped and opening is allowed.
        if (_sessionService.IsOffline || _syncService == null || _localEventRepository == null)
            return true;
        try
        {
            var pendingBefore = await _localEventRepository.CountPendingEventsAsync();
            // With nothing pending, no push is made and the operator is never asked.
            if (pendingBefore == 0)
                return true;

            await _syncService.PushPendingEventsAsync(true);
            var pendingAfter = await _localEventRepository.CountPendingEventsAsync();
            // The count is taken again after the push. For example, 5 pending before and 2 after
            // asks about 2, while 0 after proceeds without asking.
            return pendingAfter == 0 || _confirmOpenWithPendingEvents(pendingAfter);
        }
        catch
        {
            // Falha de comunicação: segue com a abertura.
            return true;
        }
    }

    public async Task LoadOpenCashRegistersAsync()
    {
        // Without a store or terminal in the session, the list is left untouched.
        if (_sessionService.StoreId == null || _sessionService.PosTerminalId == null)
            return;

        try
        {
            var cashRegisters = await _cashRegisterService.GetOpenCashRegistersByStoreAsync(_sessionService.StoreId.Value);
            // A null or empty answer returns before the Clear, so the previous list and
            // HasOpenCashRegisters stay as they were.
            if (cashRegisters == null || cashRegisters.Count == 0)
                return;

            // Filter out cash registers that belong to this terminal
            var others = cashRegisters.Where(r => r.PosTerminalId != _sessionService.PosTerminalId.Value).ToList();

            // Clearing first keeps repeated loads from adding the same registers twice.
            OpenCashRegisters.Clear();
            foreach (var register in others)
            {
                OpenCashRegisters.Add(register);
            }

            HasOpenCashRegisters = OpenCashRegisters.Count > 0;
        }
        catch
        {
            // Silently fail - user can still open new cash register
        }
    }

    [RelayCommand]
    public async Task<bool> JoinCashRegister()
    {
        // Copied to a local so that the id and owner saved after the await come from the same
        // selection.
        var target = SelectedCashRegister;
        if (target == null)
        {
            ErrorMessage = "Selecione um caixa para integrar.";
            return false;
        }

        if (_sessionService.StoreId == null || _sessionService.PosTerminalId == null)
        {
            ErrorMessage = "Sessão inválida. Faça login novamente.";
            return false;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var attached = await _cashRegisterService.AttachTerminalAsync(
                _sessionService.StoreId.Value,
                target.Id,
                _sessionService.PosTerminalId.Value);

            // A null answer means the server did not attach the terminal, so nothing is saved.
            if (attached == null)
            {
                ErrorMessage = "Erro ao anexar terminal ao caixa. Tente novamente.";
                return false;
            }

            // A joining terminal is never the owner, and the owner id comes from the selected
            // summary.
            _cashRegisterStorage.SaveCashRegisterId(target.Id, false, target.OwnerId);
            _sessionService.CashRegisterId = target.Id;
            _sessionService.IsCashRegisterOwner = false;
            _sessionService.CashRegisterOwnerUserId = target.OwnerId;

            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns.
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task<bool> OpenCashRegister()
    {
        ErrorMessage = string.Empty;

        // Checked before IsLoading is set, so these errors never show the loading state. Zero is
        // accepted.
        if (InitialCashAmount < 0)
        {
            ErrorMessage = "Valor inicial não pode ser negativo.";
            return false;
        }

        if (_sessionService.StoreId == null || _sessionService.PosTerminalId == null)
        {
            ErrorMessage = "Sessão inválida. Faça login novamente.";
            return false;
        }

        IsLoading = true;

        try
        {
            // Runs before the server call. A declined prompt stops the opening with its own
            // message.
            if (!await EnsureBacklogPushedAsync())
            {
                ErrorMessage = "Abertura cancelada: há eventos deste terminal que ainda não chegaram ao servidor.";
                return false;
            }

            var result = await _cashRegisterService.OpenCashRegisterAsync(
                _sessionService.StoreId.Value,
                _sessionService.PosTerminalId.Value,
                InitialCashAmount);

            Guid cashRegisterId;
            Guid ownerId;
            bool isOwner;
            DateTime openedAt;
            decimal initialCash;

            // A returned register was opened by this call, so this terminal is its owner.
            if (result != null)
            {
                cashRegisterId = result.Id;
                ownerId = result.OwnerId;
                isOwner = true;
                openedAt = result.OpenedAt;
                initialCash = result.InitialCashAmount;
            }
            else
            {
                // Sem resposta da abertura: procura um caixa já aberto por
                // este terminal e passa a usá-lo.
                var openCashRegisters = await _cashRegisterService.GetOpenCashRegistersByStoreAsync(_sessionService.StoreId.Value);
                // The lookup matches on this terminal's id, so isOwner below always ends up true.
                var existingCash = openCashRegisters?.FirstOrDefault(r => r.PosTerminalId == _sessionService.PosTerminalId.Value);

                if (existingCash == null)
                {
                    ErrorMessage = "Erro ao abrir caixa. Tente novamente.";
                    return false;
                }

                cashRegisterId = existingCash.Id;
                ownerId = existingCash.OwnerId;
                isOwner = existingCash.PosTerminalId == _sessionService.PosTerminalId.Value;
                openedAt = existingCash.OpenedAt;
                initialCash = existingCash.InitialCashAmount;
            }

            // Session and storage get the same three values, in the same way as in
            // JoinCashRegister.
            _sessionService.CashRegisterId = cashRegisterId;
            _sessionService.IsCashRegisterOwner = isOwner;
            _sessionService.CashRegisterOwnerUserId = ownerId;
            _cashRegisterStorage.SaveCashRegisterId(cashRegisterId, isOwner, ownerId);

            // Only publish event if cash register was actually opened (not existing)
            if (result != null)
            {
                // The owner, amount and time come from the locals, which in this branch equal the
                // server's result. A null PosTerminalId stays null.
                var payload = new CashRegisterOpenedEventPayload
                {
                    CashRegisterId = result.Id.ToString(),
                    StoreId = result.StoreId.ToString(),
                    PosTerminalId = result.PosTerminalId?.ToString(),
                    OwnerId = ownerId.ToString(),
                    InitialCashAmount = initialCash,
                    OpenedAt = openedAt
                };

                // The session and storage are already updated at this point, so an exception here
                // still returns false with an error while the new register id is kept.
                await _eventPublisher.PublishAsync(
                    aggregateId: result.Id.ToString(),
                    aggregateType: "CashRegister",
                    eventType: "CashRegisterOpened",
                    eventData: payload,
                    storeId: result.StoreId.ToString(),
                    cashRegisterId: result.Id.ToString());
            }

            return true;
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user after the "Erro:" prefix.
            ErrorMessage = $"Erro: {ex.Message}";
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
