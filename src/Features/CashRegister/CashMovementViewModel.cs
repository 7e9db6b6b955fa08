using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.CashRegister;

/// <summary>Tela de sangria/suprimento: tipo, motivo, valor (keypad face-pro) e observação.</summary>
public partial class CashMovementViewModel : ObservableObject
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Largest amount the keypad accepts, in cents: 99_999_999 is R$ 999.999,99 in pt-BR, so a
    /// digit or quick-add that would pass it is ignored.
    /// </summary>
    private const long MaxAmountCents = 99_999_999L;

    private readonly ICashMovementService _cashMovementService;
    private readonly ISessionService _sessionService;
    private readonly Func<Task<string?>> _askLeaderPin;

    private long _amountCents;

    public CashMovementViewModel(
        CashMovementType type,
        ICashMovementService cashMovementService,
        ISessionService sessionService,
        Func<Task<string?>> askLeaderPin)
    {
        Type = type;
        _cashMovementService = cashMovementService;
        _sessionService = sessionService;
        _askLeaderPin = askLeaderPin;

        Reasons = new ObservableCollection<CashMovementReasonOption>(
            CashMovementRules.ReasonsFor(type).Select(r => new CashMovementReasonOption(r, CashMovementRules.Label(r))));
    }

    public CashMovementType Type { get; }
    public string Title => CashMovementRules.Label(Type);
    public string Subtitle => Type == CashMovementType.Withdrawal
        ? "Dinheiro retirado do fundo de caixa"
        : "Dinheiro colocado no fundo de caixa";

    public ObservableCollection<CashMovementReasonOption> Reasons { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoteLabel))]
    private CashMovementReasonOption? _selectedReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoteCounter))]
    private string _note = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    /// <summary>Teto de observação.</summary>
    public int MaxNoteLength => CashMovementRules.MaxNoteLength;

    public decimal Amount => _amountCents / 100m;
    public string AmountDisplay => Amount.ToString("C2", PtBr);

    /// <summary>Rótulo da observação com a dica de quando ela é obrigatória.</summary>
    public string NoteLabel =>
        SelectedReason is not null && CashMovementRules.RequiresNote(SelectedReason.Reason)
            ? "Observação (obrigatória)"
            : "Observação (opcional)";

    /// <summary>Contador "<usado>/<limite>" do campo de observação.</summary>
    public string NoteCounter => $"{Note?.Length ?? 0}/{MaxNoteLength}";

    /// <summary>Movimento registado no servidor — preenchido apenas após uma confirmação bem-sucedida.</summary>
    public RecordedCashMovement? RecordedMovement { get; private set; }

    /// <summary>Indica se o perfil atual precisa do PIN do líder (backoffice opera sem operador de caixa).</summary>
    public bool RequiresLeaderPin => CashMovementService.RequiresLeaderPin(_sessionService.CurrentRole);

    #region Keypad (face-pro: construção digito a digito)

    [RelayCommand]
    private void AddDigit(string? digit)
    {
        // Anything that does not parse as an integer, including null, leaves the amount unchanged.
        if (!int.TryParse(digit, out _))
        {
            return;
        }

        // Each digit shifts the amount one place left in cents: 1, 2, 5 typed gives 125 cents,
        // shown as R$ 1,25.
        var next = (_amountCents * 10) + int.Parse(digit!);
        if (next > MaxAmountCents)
        {
            return;
        }

        SetAmountCents(next);
    }

    [RelayCommand]
    private void Backspace() => SetAmountCents(_amountCents / 10);

    [RelayCommand]
    private void ClearAmount() => SetAmountCents(0);

    [RelayCommand]
    private void QuickAdd(string? amount)
    {
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            return;
        }

        // Quick-add values are parsed with the invariant culture, so "50" or "10.5" are read as
        // reais and added as 5000 or 1050 cents; fractions below a cent are truncated by the cast.
        var next = _amountCents + (long)(value * 100m);
        if (next > MaxAmountCents)
        {
            return;
        }

        SetAmountCents(next);
    }

    /// <summary>
    /// Single path for changing the amount, so the old error is cleared and both the value and its
    /// formatted text are refreshed together.
    /// </summary>
    private void SetAmountCents(long cents)
    {
        _amountCents = cents;
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(AmountDisplay));
    }

    #endregion

    /// <summary>Avalia se a confirmacao pode ser executada: bloqueia dupla-confirmacao durante a requisicao em andamento.</summary>
    private bool CanConfirm() => !IsBusy;

    /// <summary>
    /// Confirma o movimento: valida, pede o PIN do líder quando o chamador é o backoffice e
    /// registra a sangria/suprimento no servidor.
    /// </summary>
    /// <returns><see langword="true"/> quando o movimento foi registrado e a tela pode ser fechada.</returns>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public async Task<bool> Confirm()
    {
        // After a successful record, confirming again returns true without sending a second
        // request.
        if (RecordedMovement is not null)
        {
            // Já registrado — a janela pode ser fechada sem reenviar.
            return true;
        }

        ErrorMessage = string.Empty;

        // Validation runs before the busy flag is set and before any PIN prompt, so an invalid
        // form never asks for the leader PIN.
        var error = CashMovementRules.Validate(Type, SelectedReason?.Reason, Amount, Note);
        if (error is not null)
        {
            ErrorMessage = error;
            return false;
        }

        // Setting busy disables the confirm command until the finally block, blocking a double
        // submit while the PIN dialog or the request is pending.
        IsBusy = true;
        try
        {
            string? leaderPin = null;
            if (RequiresLeaderPin)
            {
                leaderPin = await _askLeaderPin();
                // A null PIN is treated as a cancelled prompt and stops the record.
                if (leaderPin is null)
                {
                    ErrorMessage = "Registro não autorizado: o PIN do líder é obrigatório.";
                    return false;
                }
            }

            // SelectedReason is assumed non-null here because validation passed with its reason.
            var request = new CashMovementRequest(Type, SelectedReason!.Reason, Amount, Note, LeaderPin: leaderPin);
            var (movement, recordError) = await _cashMovementService.RecordAsync(request);
            if (movement is null)
            {
                // Falls back to a generic message when the service gives no error text.
                ErrorMessage = recordError ?? "Não foi possível registrar. Tente de novo.";
                return false;
            }

            RecordedMovement = movement;
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
