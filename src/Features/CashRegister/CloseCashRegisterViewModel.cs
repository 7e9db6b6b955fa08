using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Infrastructure;
using Brilalin.LordaZo.Shared.Helpers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace Brilalin.LordaZo.Features.CashRegister;

public partial class CloseCashRegisterViewModel : ObservableObject
{
    private readonly ICashRegisterService _cashRegisterService;
    private readonly ISessionService _sessionService;
    private readonly IEventPublisher _eventPublisher;
    private readonly CashRegisterStorage _cashRegisterStorage;
    private readonly IPaymentMethodCacheRepository _paymentMethodCacheRepository;
    private readonly ILocalEventRepository _localEventRepository;
    private readonly IPrintService _printService;
    private readonly ISyncService _syncService;
    private readonly Func<string, bool> _confirmCloseWithPendingSales;
    private readonly CashFloatStorage? _cashFloatStorage;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Máximo de rodadas de push tentadas antes de perguntar ao operador. 10 rodadas de 50 eventos
    /// cobrem 500 eventos pendentes.
    /// </summary>
    private const int MaxPushRoundsBeforeClose = 10;

    private Guid? _closeId;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>Senha de fechamento informada pelo operador.</summary>
    public string? LeaderPin { get; set; }

    [ObservableProperty]
    private CloseCashRegisterResponse? _reconciliationResult;

    [ObservableProperty]
    private bool _showReconciliation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInitialCashAmount))]
    private decimal? _initialCashAmount;

    /// <summary>Sangrias/suprimentos do turno — atualizado ao abrir a tela e depois de cada liquidação.</summary>
    [ObservableProperty]
    private CashMovementSummary _cashMovements = CashMovementSummary.Empty;

    /// <summary>Fundo de caixa informado pelo operador — null quando não informado.</summary>
    [ObservableProperty]
    private decimal? _declaredClosingFloat;

    /// <summary>Resultado do fundo de caixa no fechamento — servidor ou cálculo local.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCashFloat))]
    private CashFloatReport? _cashFloat;

    /// <summary>True quando a cartela local tem formas de pagamento que não são contadas no fechamento.</summary>
    [ObservableProperty]
    private bool _hasUncountedStoreCredit;

    public bool HasInitialCashAmount => InitialCashAmount.HasValue;

    public bool HasCashFloat => CashFloat is not null;

    public ObservableCollection<PaymentMethodEntry> PaymentMethods { get; } =
    [
        new PaymentMethodEntry { Key = "Cash", DisplayName = "Dinheiro" },
        new PaymentMethodEntry { Key = "DebitCard", DisplayName = "Débito" },
        new PaymentMethodEntry { Key = "CreditCard", DisplayName = "Crédito" },
        new PaymentMethodEntry { Key = "Pix", DisplayName = "Pix" },
        new PaymentMethodEntry { Key = "VoucherFood", DisplayName = "Alimentação" },
    ];

    public CloseCashRegisterViewModel(
        ICashRegisterService cashRegisterService,
        ISessionService sessionService,
        IEventPublisher eventPublisher,
        CashRegisterStorage cashRegisterStorage,
        IPaymentMethodCacheRepository paymentMethodCacheRepository,
        ILocalEventRepository localEventRepository,
        IPrintService printService,
        ISyncService syncService,
        Func<string, bool>? confirmCloseWithPendingSales = null,
        CashFloatStorage? cashFloatStorage = null)
    {
        _cashRegisterService = cashRegisterService;
        _sessionService = sessionService;
        _eventPublisher = eventPublisher;
        _cashRegisterStorage = cashRegisterStorage;
        _paymentMethodCacheRepository = paymentMethodCacheRepository;
        _localEventRepository = localEventRepository;
        _printService = printService;
        _syncService = syncService;
        // A null confirmation falls back to a blocking MessageBox whose default button is "No". An
        // accidental Enter therefore cancels the close.
        _confirmCloseWithPendingSales = confirmCloseWithPendingSales ?? ConfirmWithMessageBox;
        _cashFloatStorage = cashFloatStorage;
    }

    /// <summary>
    /// Aviso antes de fechar com vendas não enviadas — por padrão um MessageBox; a View pode
    /// injetar outra confirmação.
    /// </summary>
    private static bool ConfirmWithMessageBox(string message) =>
        MessageBox.Show(
            message,
            "Envio pendente ao servidor",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>Carrega total de abertura, sangrias/suprimentos e métodos da cartela local.</summary>
    public async Task InitializeAsync()
    {
        // Both loads swallow their own errors, so the payment-method load below always runs.
        await LoadInitialCashAmountAsync();
        await LoadLocalCashMovementsAsync();

        if (_sessionService.StoreId is null) return;

        try
        {
            var storeId = _sessionService.StoreId.Value.ToString();
            var terminalId = _sessionService.PosTerminalId?.ToString();

            var cache = await _paymentMethodCacheRepository.ListAvailableForTerminalAsync(storeId, terminalId);
            // An empty cache keeps the default five entries instead of leaving the screen with
            // nothing to count.
            if (cache.Count == 0) return;

            // Formas que não são contadas no fechamento ficam fora da cartela.
            HasUncountedStoreCredit = cache.Any(m => !StoreCreditRules.IsCountedAtClose(m.Type));
            var available = cache
                .Select(m => m.Type)
                .Where(type => StoreCreditRules.IsCountedAtClose(type))
                .Distinct()
                .OrderBy(type => type)
                .Select(type =>
                {
                    // The key is the enum name. It must match the names
                    // GetPaymentMethodDisplayName switches on, or the raw name is shown.
                    var key = ((PaymentMethodType)type).ToString();
                    return new PaymentMethodEntry { Key = key, DisplayName = GetPaymentMethodDisplayName(key) };
                })
                .ToList();

            // The list is replaced only after the new entries are fully built. A failure in the
            // query leaves the defaults in place.
            PaymentMethods.Clear();
            foreach (var entry in available)
                PaymentMethods.Add(entry);
        }
        catch
        {
            // Mantém cartela padrão se o cache local falhar — conferência não deve bloquear a tela.
        }
    }

    private async Task LoadInitialCashAmountAsync()
    {
        if (_sessionService.CashRegisterId is null) return;

        try
        {
            var events = await _localEventRepository.GetEventsByCashRegisterAsync(
                _sessionService.CashRegisterId.Value.ToString(),
                "CashRegisterOpened");

            // Only the first "CashRegisterOpened" event is used. If there is none, the opening
            // card stays hidden.
            var openEvent = events.FirstOrDefault();
            if (openEvent is null) return;

            var payload = JsonSerializer.Deserialize<CashRegisterOpenedEventPayload>(
                openEvent.Payload, JsonOptions);

            InitialCashAmount = payload?.InitialCashAmount;
        }
        catch
        {
            // Best-effort: se falhar, card fica oculto — conferência não bloqueia
        }
    }

    /// <summary>
    /// Sangrias/suprimentos do turno lidos da trilha local.
    /// </summary>
    private async Task LoadLocalCashMovementsAsync()
    {
        if (_sessionService.CashRegisterId is null) return;

        try
        {
            var events = await _localEventRepository.GetEventsByCashRegisterAsync(
                _sessionService.CashRegisterId.Value.ToString(),
                "CashMovementRecorded");

            // A null result is treated as no movements, which gives the empty summary.
            CashMovements = CashMovementSummary.FromLocalEvents(events ?? []);
        }
        catch
        {
            // Best-effort: fica o resumo vazio, igual a um caixa sem movimento.
        }
    }

    /// <summary>
    /// Aplica o breakdown de caixa de uma liquidação real: fundo de caixa calculado pelo servidor
    /// com o valor informado, e as sangrias/suprimentos que o backend enviou. Offline, deriva no
    /// cliente com as mesmas regras.
    /// </summary>
    private void ApplyServerCashBreakdown(CloseCashRegisterResponse result, decimal? declaredClosingFloat)
    {
        if (result.IsOffline)
        {
            // Offline, the float is derived from the values loaded when the screen opened, because
            // the server sent no breakdown.
            CashFloat = CashFloatReport.ComputeLocally(InitialCashAmount, CashMovements, declaredClosingFloat);
            return;
        }

        // The local opening amount is replaced only when the server sent one. Otherwise the value
        // read from the local event is kept.
        if (result.InitialCashAmount is { } initialCashAmount)
            InitialCashAmount = initialCashAmount;

        if (result.Movements is not null)
            CashMovements = CashMovementSummary.FromResponses(result.Movements);

        CashFloat = CashFloatReport.FromServer(result, InitialCashAmount, CashMovements, declaredClosingFloat);
    }

    [RelayCommand]
    public async Task<bool> CloseCashRegister()
    {
        ErrorMessage = string.Empty;

        if (_sessionService.StoreId is null || _sessionService.CashRegisterId is null)
        {
            ErrorMessage = "Sessão inválida. Nenhum caixa aberto.";
            return false;
        }

        IsLoading = true;

        try
        {
            var cashRegisterId = _sessionService.CashRegisterId.Value;

            // TODA venda registrada neste caixa tem que estar enviada ao servidor antes do
            // fechamento. Tenta reenviar agora; se ainda restar pendente, pergunta ao operador
            // antes de seguir.
            if (!await EnsureSalesSyncedAsync(cashRegisterId.ToString()))
            {
                ErrorMessage = "Fechamento cancelado: há vendas, sangrias ou suprimentos deste caixa que ainda não foram enviados ao servidor.";
                return false;
            }

            var closingEntries = PaymentMethods
                .Select(pm => new PaymentMethodCount(pm.Key, pm.Amount))
                .ToList();

            // CloseId é gerado uma vez e reaproveitado nas retentativas do fechamento.
            _closeId ??= Guid.NewGuid();

            var declaredClosingFloat = DeclaredClosingFloat;
            // A null float passes this check because it means "not declared". Only a negative
            // value stops the close, and that happens before the server is called.
            if (declaredClosingFloat is < 0)
            {
                ErrorMessage = "O fundo de caixa não pode ser negativo.";
                return false;
            }

            var (result, message) = await _cashRegisterService.CloseCashRegisterAsync(
                _sessionService.StoreId.Value,
                cashRegisterId,
                closingEntries,
                _sessionService.PosTerminalId,
                new CloseCashRegisterOptions(_closeId.Value, LeaderPin, declaredClosingFloat));

            if (result is null)
            {
                ErrorMessage = message ?? "Não foi possível fechar o caixa.";
                return false;
            }

            // This must run before PrintReport, because the report reads CashFloat. Online, it
            // also replaces InitialCashAmount and CashMovements with the server's values, so the
            // screen and the report show what the server reconciled.
            ApplyServerCashBreakdown(result, declaredClosingFloat);

            ReconciliationResult = result;
            ShowReconciliation = true;

            PrintReport(result);

            // ToDictionary throws if the server returns two entries with the same payment method
            // type. The outer catch then reports the error, and _closeId is kept for the next
            // attempt.
            var payloadActualAmounts = result.ClosingEntries.ToDictionary(
                e => e.PaymentMethodType,
                e => e.ActualAmount);

            var closePayload = new CashRegisterClosedEventPayload
            {
                CashRegisterId = result.CashRegisterId.ToString(),
                ClosedAt = result.ClosedAt,
                ActualAmounts = payloadActualAmounts,
                Notes = null,
                ClosedByUserId = _sessionService.UserId?.ToString(),
                CloseId = _closeId.Value.ToString(),
                ClosingFloat = declaredClosingFloat
            };

            await _eventPublisher.PublishAsync(
                result.CashRegisterId.ToString(),
                "CashRegister",
                "CashRegisterClosed",
                closePayload,
                _sessionService.StoreId.Value.ToString(),
                result.CashRegisterId.ToString(),
                // A senha só acompanha a publicação quando o fechamento foi offline.
                result.IsOffline ? LeaderPin : null);

            // The id is cleared only here, after the close event is queued. The next shift then
            // gets a fresh id.
            _closeId = null;

            // Fundo deixado + caixa encerrado: o próximo turno abre com esse valor sugerido.
            if (declaredClosingFloat is { } closingFloat)
                _cashFloatStorage?.Save(closingFloat);
            else
                _cashFloatStorage?.Clear();

            // The session and the stored register are cleared last. An exception earlier in the
            // method leaves the register open locally, so the operator can retry.
            _sessionService.CashRegisterId = null;
            _cashRegisterStorage.Clear();

            return true;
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
    /// Garante que o caixa não fecha com vendas/sangrias/suprimentos pendentes de envio.
    /// Tenta drenar a fila antes; o que sobrar vira pergunta ao operador — "Não" cancela o fechamento.
    /// </summary>
    private async Task<bool> EnsureSalesSyncedAsync(string cashRegisterId)
    {
        var pending = PendingSalesGuard.Summarize(
            await _localEventRepository.GetUnsyncedSalesForCashRegisterAsync(cashRegisterId));

        if (!pending.HasPending)
            return true;

        try
        {
            // Várias rodadas (10 × 50 = 500 eventos): fila longa não zera em 50. O teto evita
            // loop infinito se o push não drenar.
            for (var round = 0; round < MaxPushRoundsBeforeClose; round++)
            {
                var sent = await _syncService.SyncEventsToBackendAsync(50);
                if (sent == 0) break;
            }
        }
        catch
        {
            // Backend inacessível: cai na confirmação do operador com o que sobrou pendente.
        }

        // The list is re-read after the push, because the first snapshot is stale once events have
        // been sent. If it is now empty, the operator is not asked.
        pending = PendingSalesGuard.Summarize(
            await _localEventRepository.GetUnsyncedSalesForCashRegisterAsync(cashRegisterId));

        if (!pending.HasPending)
            return true;

        return _confirmCloseWithPendingSales(PendingSalesGuard.BuildMessage(pending));
    }

    private void PrintReport(CloseCashRegisterResponse result)
    {
        try
        {
            var reportData = new CashRegisterReportData
            {
                StoreName = _sessionService.StoreName ?? string.Empty,
                CashRegisterId = result.CashRegisterId.ToString("N"),
                OwnerName = result.OwnerName,
                OpenedAt = result.OpenedAt.ToLocalFromUtc(),
                ClosedAt = result.ClosedAt.ToLocalFromUtc(),
                CashFloat = CashFloat,
                IsOffline = result.IsOffline,
                Entries = result.ClosingEntries.Select(e => new CashRegisterReportEntry
                {
                    DisplayName = GetPaymentMethodDisplayName(e.PaymentMethodType),
                    ExpectedAmount = e.ExpectedAmount,
                    ActualAmount = e.ActualAmount,
                    Difference = e.Difference
                }).ToList()
            };

            // The service is copied to a local before the background task, so the lambda captures
            // only what it needs.
            var printService = _printService;
            // Printing runs on a background task and is not awaited. A slow or failing printer
            // never delays or fails the close, and print errors are discarded.
            _ = Task.Run(async () =>
            {
                try { await printService.PrintCashRegisterReportAsync(reportData); }
                catch { }
            });
        }
        catch { }
    }

    public string GetTotalDifference()
    {
        // With no result yet, this returns a fixed zero string, so the view can bind before a
        // close.
        if (ReconciliationResult is null) return "R$ 0,00";

        var total = ReconciliationResult.ClosingEntries.Sum(e => e.Difference);
        // pt-BR culture is used explicitly, so the currency format does not depend on the
        // machine's culture. For example, 12.5 becomes "R$ 12,50".
        return total.ToString("C2", new CultureInfo("pt-BR"));
    }

    public bool HasDiscrepancies()
    {
        if (ReconciliationResult is null) return false;

        // Any nonzero difference counts, including ones that cancel out in the total. For example,
        // +5 and −5 give a total of zero, but this still returns true.
        return ReconciliationResult.ClosingEntries.Any(e => e.Difference != 0);
    }

    public string GetPaymentMethodDisplayName(string paymentMethod)
    {
        return paymentMethod switch
        {
            "Cash" => "Dinheiro",
            "DebitCard" => "Débito",
            "CreditCard" => "Crédito",
            "Pix" => "Pix",
            "VoucherFood" => "Alimentação",
            "VoucherMeal" => "Refeição",
            "StoreCredit" => "Vale-troca",
            "Card" => "Débito",
            "FoodAllowance" => "Alimentação",
            _ => paymentMethod
        };
    }
}
