using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Exchanges;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>
/// <para>
/// ViewModel do popup de vale-troca (crédito em loja) no PDV.
/// </para>
/// <para>
/// Fluxo: <see cref="CodeInput"/> recebe o código do vale;
/// <see cref="LookupCommand"/> consulta o vale via
/// <see cref="IStoreCreditService"/> e, se o vale tiver saldo, mostra
/// <see cref="CreditSummary"/> e preenche <see cref="AmountInput"/> com o que
/// é aplicável (o menor entre disponível e o da venda). Alterar o código
/// descarta o vale consultado. <see cref="ApplyCommand"/> cria a
/// reserva no WS e expõe o uso reservado em <see cref="Result"/>.
/// </para>
/// </summary>
public partial class StoreCreditDialogViewModel : ObservableObject
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly IStoreCreditService _service;
    private readonly Guid _storeId;
    private readonly Guid _orderId;
    private readonly Guid? _posTerminalId;
    private readonly IReadOnlyCollection<string> _codesInSale;

    public event EventHandler<bool>? CloseRequested;

    /// <summary>Falta a pagar na venda no momento em que o popup abriu.</summary>
    public decimal Remaining { get; }

    public string RemainingText => $"Falta pagar: R$ {Remaining.ToString("N2", PtBr)}";

    [ObservableProperty]
    private string _codeInput = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCredit))]
    [NotifyPropertyChangedFor(nameof(CreditSummary))]
    [NotifyPropertyChangedFor(nameof(ExpiryText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private StoreCreditLookupDto? _credit;

    [ObservableProperty]
    private string _amountInput = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LookupCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool HasCredit => Credit is not null;

    public string CreditSummary => Credit is null
        ? string.Empty
        : $"Vale {StoreCreditRules.DisplayCode(Credit.Code)}: saldo R$ {Credit.Balance.ToString("N2", PtBr)}, "
          + $"disponível R$ {Credit.Available.ToString("N2", PtBr)}";

    public string ExpiryText => Credit?.ExpiresAt is { } expiresAt
        ? $"Válido até {expiresAt.ToLocalTime():dd/MM/yyyy}"
        : Credit is null
            ? string.Empty
            : "Sem validade";

    /// <summary>Uso reservado no WS; preenchido só quando o diálogo fecha em "aplicar".</summary>
    public StoreCreditUse? Result { get; private set; }

    public StoreCreditDialogViewModel(
        IStoreCreditService service,
        Guid storeId,
        Guid orderId,
        Guid? posTerminalId,
        decimal remaining,
        IReadOnlyCollection<string> codesInSale)
    {
        _service = service;
        _storeId = storeId;
        _orderId = orderId;
        _posTerminalId = posTerminalId;
        _codesInSale = codesInSale;
        Remaining = remaining;
    }

    partial void OnCodeInputChanged(string value)
    {
        // A loaded credit is dropped only when the normalized code really differs. The lookup
        // rewrites CodeInput into display form, and that rewrite must not discard the credit just
        // found.
        if (Credit is not null
            && StoreCreditRules.NormalizeCode(value) != StoreCreditRules.NormalizeCode(Credit.Code))
        {
            Credit = null;
        }
    }

    private bool CanLookup() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLookup))]
    private async Task LookupAsync()
    {
        ErrorMessage = string.Empty;
        // The previous credit is cleared first, so a failed or rejected lookup never leaves an old
        // voucher open to Apply.
        Credit = null;

        var code = StoreCreditRules.NormalizeCode(CodeInput);
        if (code is null)
        {
            ErrorMessage = "Código inválido. São 8 letras e números, sem 0, O, 1 e I.";
            return;
        }

        // A code already paid in this sale is rejected before any service call. The user is told
        // to remove the existing payment instead of adding a second one.
        if (StoreCreditRules.IsAlreadyInSale(code, _codesInSale))
        {
            ErrorMessage = "Este vale-troca já está nesta venda. Remova o pagamento para usar outro valor.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _service.LookupAsync(_storeId, code);
            if (!result.Succeeded)
            {
                ErrorMessage = result.Error ?? "Não foi possível consultar o vale.";
                return;
            }

            // Value is assumed non-null whenever Succeeded is true.
            var credit = result.Value!;
            CodeInput = StoreCreditRules.DisplayCode(credit.Code);
            // A voucher with no available amount is shown by code but never set as Credit. Apply
            // therefore stays disabled.
            if (credit.Available <= 0m)
            {
                ErrorMessage = "Este vale-troca não tem saldo disponível.";
                return;
            }

            Credit = credit;
            // Pre-fills the smaller of available and remaining, per the class summary. For
            // example, available 80.00 and remaining 50.00 gives "50,00", formatted in pt-BR.
            AmountInput = StoreCreditRules.MaxApplicable(credit.Available, Remaining)
                .ToString("N2", PtBr);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Requires a looked-up credit and no request in flight, so Apply cannot send a second hold
    /// while one is pending.
    /// </summary>
    private bool CanApply() => !IsBusy && Credit is not null;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        if (Credit is not { } credit)
        {
            return;
        }

        ErrorMessage = string.Empty;

        // The amount is parsed and checked against the available amount and Remaining on the
        // client before any hold is created.
        var amount = StoreCreditRules.ParseAmount(AmountInput);
        if (amount is null)
        {
            ErrorMessage = "Informe o valor a usar do vale.";
            return;
        }

        // A non-null value is the error message to display. Null means the amount is acceptable.
        var validation = StoreCreditRules.ValidateAmount(amount.Value, credit.Available, Remaining);
        if (validation is not null)
        {
            ErrorMessage = validation;
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _service.HoldAsync(
                _storeId, credit.Code, _orderId, amount.Value, _posTerminalId);
            if (!result.Succeeded)
            {
                ErrorMessage = result.Error ?? "Não foi possível reservar o vale.";
                return;
            }

            var hold = result.Value!;
            // The values come from the hold response, with the looked-up credit's code and expiry
            // used as fallback. Result is set before CloseRequested, so it is ready when
            // ShowDialog returns.
            Result = new StoreCreditUse(
                hold.HoldId,
                StoreCreditRules.NormalizeCode(hold.Code) ?? credit.Code,
                hold.Amount,
                hold.AvailableAfter,
                hold.CreditExpiresAt ?? credit.ExpiresAt);
            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
