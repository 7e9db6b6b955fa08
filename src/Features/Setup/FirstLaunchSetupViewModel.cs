/*
 * Drives a two-step first-launch wizard. In step one, this machine is bound to a POS terminal in a
 * chosen store, either by creating a terminal or by claiming an existing one whose machine
 * identifier matches. Choosing a store starts a lookup for that match. A successful bind is saved
 * to local storage and to the session service. Then TransitionToCashRegisterStepAsync decides
 * whether to close or to show step two, which lists open cash registers belonging to other
 * terminals. The user can then attach to one of those registers or skip. CreateTerminal and
 * ClaimTerminal return true when the wizard should close; JoinCashRegister and SkipCashRegister
 * signal this through ShouldClose instead.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.PosTerminal;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Setup;

public partial class FirstLaunchSetupViewModel : ObservableObject
{
    private readonly IPosTerminalService _terminalService;
    private readonly ICashRegisterService _cashRegisterService;
    private readonly PosTerminalStorage _terminalStorage;
    private readonly CashRegisterStorage _cashRegisterStorage;
    private readonly ISessionService _sessionService;

    [ObservableProperty]
    private ObservableCollection<StoreInfoDto> _availableStores = new();

    [ObservableProperty]
    private StoreInfoDto? _selectedStore;

    [ObservableProperty]
    private string _terminalName = string.Empty;

    /// <summary>
    /// Defaults to the machine name in upper case; the terminal lookup compares it
    /// case-insensitively, so the casing does not affect matching.
    /// </summary>
    [ObservableProperty]
    private string _machineIdentifier = Environment.MachineName.ToUpperInvariant(); // ID da máquina — preenchido automaticamente

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isRelinkMode; // false = criar, true = vincular

    [ObservableProperty]
    private PosTerminalResponse? _matchingTerminal;

    /// <summary>
    /// Computed from MatchingTerminal rather than generated, so change notification for it is
    /// raised by hand wherever MatchingTerminal is assigned.
    /// </summary>
    public bool HasMatchingTerminal => MatchingTerminal != null;

    [ObservableProperty]
    private bool _isTerminalStepComplete; // true = cartão verde no passo 1

    [ObservableProperty]
    private bool _showCashRegisterStep; // true = exibindo passo 2

    [ObservableProperty]
    private ObservableCollection<OpenCashRegisterSummaryResponse> _openCashRegisters = new();

    [ObservableProperty]
    private OpenCashRegisterSummaryResponse? _selectedCashRegister;

    /// <summary>
    /// Plain property with no change notification, so callers must read it after JoinCashRegister
    /// or SkipCashRegister completes.
    /// </summary>
    public bool ShouldClose { get; private set; }

    public FirstLaunchSetupViewModel(
        IPosTerminalService terminalService,
        ICashRegisterService cashRegisterService,
        PosTerminalStorage terminalStorage,
        CashRegisterStorage cashRegisterStorage,
        ISessionService sessionService)
    {
        _terminalService = terminalService;
        _cashRegisterService = cashRegisterService;
        _terminalStorage = terminalStorage;
        _cashRegisterStorage = cashRegisterStorage;
        _sessionService = sessionService;
    }

    public void SetAvailableStores(IEnumerable<StoreInfoDto> stores)
    {
        AvailableStores.Clear();
        foreach (var store in stores)
            AvailableStores.Add(store);

        // With exactly one store it is selected automatically, which through
        // OnSelectedStoreChanged also starts the terminal lookup.
        if (AvailableStores.Count == 1)
            SelectedStore = AvailableStores[0];
    }

    partial void OnSelectedStoreChanged(StoreInfoDto? value)
    {
        // The task is discarded rather than awaited; errors from the service call are swallowed
        // inside LoadExistingTerminalsAsync.
        _ = LoadExistingTerminalsAsync();
    }

    /// <summary>
    /// Busca o terminal pelo MachineIdentifier na loja selecionada (se houver um),
    /// preenche o nome e exibe o card de vincular automaticamente.
    /// Chamado sempre que a loja selecionada mudar.
    /// </summary>
    public async Task LoadExistingTerminalsAsync()
    {
        // Cleared first so a terminal matched for the previous store does not stay visible while
        // the new store is queried or when no store is selected.
        MatchingTerminal = null;
        OnPropertyChanged(nameof(HasMatchingTerminal));

        if (SelectedStore is null)
            return;

        try
        {
            var terminais = await _terminalService.GetTerminalsByStoreAsync(SelectedStore.Id, activeOnly: true);
            if (terminais is not null)
            {
                MatchingTerminal = terminais.FirstOrDefault(t =>
                    string.Equals(t.MachineIdentifier, MachineIdentifier, StringComparison.OrdinalIgnoreCase));

                OnPropertyChanged(nameof(HasMatchingTerminal));

                // Only switches into relink mode; when no match is found, IsRelinkMode keeps
                // whatever value it already had.
                if (HasMatchingTerminal)
                    IsRelinkMode = true; // Abre direto no card de vincular
            }
        }
        catch
        {
            // Silencioso
        }
    }

    [RelayCommand]
    public void SwitchToRelinkMode()
    {
        IsRelinkMode = true;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    public void SwitchToCreateMode()
    {
        IsRelinkMode = false;
        ErrorMessage = string.Empty;
    }


    [RelayCommand]
    public async Task<bool> CreateTerminal()
    {
        ErrorMessage = string.Empty;

        if (SelectedStore is null)
        {
            ErrorMessage = "Selecione a loja onde este terminal será instalado.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(TerminalName))
        {
            ErrorMessage = "Por favor, informe um nome para o terminal.";
            return false;
        }

        IsLoading = true;

        try
        {
            // A null result is treated as a failed creation, which leads to the fallback claim
            // below rather than to an error straight away.
            var result = await _terminalService.CreateTerminalAsync(SelectedStore.Id, TerminalName, MachineIdentifier);

            if (result is not null)
            {
                // Must run before the transition, because TransitionToCashRegisterStepAsync reads
                // StoreId and PosTerminalId from the session and returns true immediately if
                // either is missing.
                SaveBindingAndSession(result.Id);
                return await TransitionToCashRegisterStepAsync();
            }

            // Se a criação falhar, tenta vincular automaticamente a este MachineIdentifier,
            // pois é a máquina que está preenchendo (único na máquina atual).
            var claimResult = await _terminalService.ClaimTerminalAsync(SelectedStore.Id, MachineIdentifier);
            if (claimResult is not null)
            {
                SaveBindingAndSession(claimResult.Id);
                return await TransitionToCashRegisterStepAsync();
            }

            ErrorMessage = "Erro ao criar terminal. Verifique suas permissões.";
            return false;
        }
        catch (Exception ex)
        {
            // The exception message is shown and false is returned, so the wizard stays on step
            // one.
            ErrorMessage = $"Erro: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on every exit path, including the returns inside try, so the loading indicator
            // is always cleared.
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task<bool> ClaimTerminal()
    {
        ErrorMessage = string.Empty;

        if (SelectedStore is null)
        {
            ErrorMessage = "Selecione a loja onde este terminal será instalado.";
            return false;
        }

        if (MatchingTerminal is null)
        {
            ErrorMessage = "Nenhum terminal encontrado para esta máquina.";
            return false;
        }

        IsLoading = true;

        try
        {
            // Uses the identifier stored on the matched terminal, which equals MachineIdentifier
            // apart from casing.
            var result = await _terminalService.ClaimTerminalAsync(SelectedStore.Id, MatchingTerminal.MachineIdentifier);

            if (result is null)
            {
                ErrorMessage = "Erro ao vincular terminal. Verifique suas permissões.";
                return false;
            }

            SaveBindingAndSession(result.Id);
            return await TransitionToCashRegisterStepAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro: {ex.Message}";
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Busca caixas abertos na loja e transita para o passo 2 se houver caixas de outros terminais.
    /// Retorna true se o wizard deve fechar (não há caixas para integrar).
    /// </summary>
    private async Task<bool> TransitionToCashRegisterStepAsync()
    {
        // A true result means close the wizard. Without a bound store and terminal in the session
        // there is nothing to offer in step two.
        if (!_sessionService.StoreId.HasValue || !_sessionService.PosTerminalId.HasValue)
            return true;

        try
        {
            var caixas = await _cashRegisterService.GetOpenCashRegistersByStoreAsync(_sessionService.StoreId.Value);

            if (caixas is null || caixas.Count == 0)
                return true;

            // Filtra apenas caixas de outros terminais (não do seu próprio)
            var outrosCaixas = caixas
                .Where(r => r.PosTerminalId != _sessionService.PosTerminalId.Value)
                .ToList();

            // Example: if the store has open registers on terminals A and B and this terminal is
            // A, only B's register is listed. If only A's is open, the list is empty and the
            // wizard closes.
            if (outrosCaixas.Count == 0)
                return true;

            OpenCashRegisters.Clear();
            foreach (var caixa in outrosCaixas)
                OpenCashRegisters.Add(caixa);

            // Both flags are set together: step one is shown as complete and step two becomes
            // visible.
            IsTerminalStepComplete = true;
            ShowCashRegisterStep = true;
            ErrorMessage = string.Empty;
            return false; // Mantém wizard aberto no passo 2
        }
        catch
        {
            // Any failure while fetching registers closes the wizard; the terminal binding saved
            // earlier is kept.
            return true; // Fail-open: fecha wizard se o endpoint falhar
        }
    }


    [RelayCommand]
    public async Task JoinCashRegister()
    {
        // Captured once so the same register is used for the attach call and for the saved values,
        // even if the selection changes during the await.
        var target = SelectedCashRegister;
        if (target is null)
        {
            ErrorMessage = "Selecione um caixa para integrar.";
            return;
        }

        if (!_sessionService.StoreId.HasValue || !_sessionService.PosTerminalId.HasValue)
        {
            ErrorMessage = "Sessão inválida. Faça login novamente.";
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;

        // There is no catch here, so an exception from AttachTerminalAsync propagates out of the
        // command, although the finally block still resets IsLoading.
        try
        {
            var result = await _cashRegisterService.AttachTerminalAsync(
                _sessionService.StoreId.Value,
                target.Id,
                _sessionService.PosTerminalId.Value);

            if (result is null)
            {
                ErrorMessage = "Erro ao anexar terminal ao caixa. Tente novamente.";
                return;
            }

            // Saved as a non-owner with the owner's user ID, and the session fields below are set
            // to the same values.
            _cashRegisterStorage.SaveCashRegisterId(target.Id, false, target.OwnerId);
            _sessionService.CashRegisterId = target.Id;
            _sessionService.IsCashRegisterOwner = false;
            _sessionService.CashRegisterOwnerUserId = target.OwnerId;
            // Set only after a successful attach; every error path leaves the wizard open and
            // shows a message.
            ShouldClose = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void SkipCashRegister()
    {
        // Closes without assigning a cash register, so the session keeps no CashRegisterId from
        // this wizard.
        ShouldClose = true;
    }

    private void SaveBindingAndSession(Guid terminalId)
    {
        // Every caller checks SelectedStore for null before reaching this point, which the
        // null-forgiving operator relies on.
        var store = SelectedStore!;

        // The binding is persisted before the session is updated, so both hold the same terminal
        // ID, store ID and store name.
        _terminalStorage.SaveTerminal(new TerminalBinding(terminalId, store.Id, store.Name));

        _sessionService.PosTerminalId = terminalId;
        _sessionService.StoreId = store.Id;
        _sessionService.StoreName = store.Name;
    }
}
