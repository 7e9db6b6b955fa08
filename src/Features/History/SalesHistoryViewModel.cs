/*
 * Backs the sales history screen for the open cash register. It rebuilds a list of sale rows from
 * locally stored order-created and order-cancelled events, adds up summary totals, and attaches
 * fiscal document state read from a cache. LoadSalesAsync drives this in order: events are
 * deserialized into rows, variant labels are applied from the product cache, cancellations are
 * matched by aggregate id, and fiscal status is then derived for each row. The selected row feeds
 * four commands (cancel, DANFE print, kitchen ticket reprint and receipt reprint). Their
 * availability is recomputed whenever the selection or the IsReprinting and IsPrintingDanfe flags
 * change. Loading and printing report caught errors as ErrorMessage text, and a successful
 * cancellation reloads the whole list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace Brilalin.LordaZo.Features.History;

/// <summary>
/// ViewModel para a tela de Histórico de Vendas
/// </summary>
public partial class SalesHistoryViewModel : ObservableObject
{
    private readonly ILocalEventRepository _localEventRepository;
    private readonly ISessionService _sessionService;
    private readonly Core.Services.Interfaces.IPermissionService _permissionService;
    private readonly IOrderService _orderService;
    private readonly IFiscalDocumentCacheRepository _fiscalDocumentCacheRepository;
    private readonly IProductCacheRepository _productCacheRepository;
    private readonly IPrintService _printService;
    /// <summary>
    /// Optional dependency; when it is null, HasReturnOnServerAsync returns false and cancellation
    /// is not checked against server-side returns.
    /// </summary>
    private readonly IStoreCreditService? _storeCreditService;

    /// <summary>
    /// Shared by every deserialization in this class, so payload property names match regardless of
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Changing the selection re-raises the derived Can and Has properties and re-evaluates
    /// CanExecute of all four commands, so the buttons follow the selected row.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSale))]
    [NotifyPropertyChangedFor(nameof(CanCancelSelectedSale))]
    [NotifyPropertyChangedFor(nameof(CanPrintSelectedDanfe))]
    [NotifyCanExecuteChangedFor(nameof(CancelSaleCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintDanfeCommand))]
    [NotifyPropertyChangedFor(nameof(CanReprintSelectedSale))]
    [NotifyCanExecuteChangedFor(nameof(PrintKitchenTicketCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintSalesReceiptCommand))]
    private SaleHistoryItem? _selectedSale;

    /// <summary>
    /// Set by ReprintAsync while a kitchen ticket or receipt prints; while it is true both reprint
    /// commands are disabled, which prevents overlapping reprints.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReprintSelectedSale))]
    [NotifyCanExecuteChangedFor(nameof(PrintKitchenTicketCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintSalesReceiptCommand))]
    private bool _isReprinting;

    /// <summary>
    /// Plays the same role as IsReprinting but only for the DANFE command, so a DANFE print does
    /// not disable the reprint commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrintSelectedDanfe))]
    [NotifyCanExecuteChangedFor(nameof(PrintDanfeCommand))]
    private bool _isPrintingDanfe;

    /// <summary>
    /// Counts only sales not matched by a cancellation event; cancelled ones go to CancelledCount
    /// instead.
    /// </summary>
    [ObservableProperty]
    private int _totalSales;

    /// <summary>
    /// True when any row was loaded, cancelled rows included, unlike TotalSales.
    /// </summary>
    [ObservableProperty]
    private bool _hasAnySales;

    [ObservableProperty]
    private int _cancelledCount;

    /// <summary>
    /// Sum of the non-cancelled sale totals, where each total is the sum of that sale's payment
    /// amounts.
    /// </summary>
    [ObservableProperty]
    private decimal _totalRevenue;

    [ObservableProperty]
    private int _pendingSyncCount;

    /// <summary>
    /// Rows whose event never synced and reached the retry limit checked in GetSyncStatus.
    /// </summary>
    [ObservableProperty]
    private int _failedSyncCount;

    /// <summary>
    /// True quando é possível reimprimir o documento da venda selecionada.
    /// Desabilitado se não há venda selecionada ou se já está reimprimindo.
    /// </summary>
    public bool CanReprintSelectedSale => !IsReprinting && (SelectedSale?.CanReprint ?? false);

    /// <summary>
    /// True quando é possível reimprimir o DANFE da venda selecionada.
    /// </summary>
    public bool CanPrintSelectedDanfe => !IsPrintingDanfe && (SelectedSale?.CanPrintDanfe ?? false);

    /// <summary>
    /// True quando há uma venda selecionada.
    /// </summary>
    public bool HasSelectedSale => SelectedSale != null;

    /// <summary>
    /// Indica se o colaborador pode registrar cancelamento de venda.
    /// </summary>
    public bool CanCancelSales => _permissionService.HasAccess(Core.Models.Auth.PermissionFeature.OrderCancel);

    /// <summary>
    /// Indica se o colaborador pode visualizar métricas de faturamento das vendas.
    /// </summary>
    public bool CanViewRevenue => _permissionService.HasAccess(Core.Models.Auth.PermissionFeature.SalesRevenueView);

    /// <summary>
    /// True quando a venda selecionada pode ser cancelada.
    /// </summary>
    public bool CanCancelSelectedSale =>
        CanCancelSales &&
        !(SelectedSale?.IsCancelled ?? true);

    /// <summary>
    /// Cleared and refilled by each LoadSalesAsync call; the fiscal pass and the commands work on
    /// these same instances.
    /// </summary>
    public ObservableCollection<SaleHistoryItem> Sales { get; } = [];

    /// <summary>
    /// Empty means no error; loading and each print clear it before starting.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Only stores the dependencies; nothing loads until LoadSalesAsync runs.
    /// </summary>
    public SalesHistoryViewModel(
        ILocalEventRepository localEventRepository,
        ISessionService sessionService,
        Core.Services.Interfaces.IPermissionService permissionService,
        IOrderService orderService,
        IFiscalDocumentCacheRepository fiscalDocumentCacheRepository,
        IProductCacheRepository productCacheRepository,
        IPrintService printService,
        IStoreCreditService? storeCreditService = null)
    {
        _storeCreditService = storeCreditService;
        _localEventRepository = localEventRepository;
        _sessionService = sessionService;
        _permissionService = permissionService;
        _orderService = orderService;
        _fiscalDocumentCacheRepository = fiscalDocumentCacheRepository;
        _productCacheRepository = productCacheRepository;
        _printService = printService;
    }

    /// <summary>
    /// Carrega as vendas do caixa atual
    /// </summary>
    [RelayCommand]
    public async Task LoadSalesAsync()
    {
        // Without an open cash register it returns before touching the list, so the previous rows
        // and totals stay on screen alongside the message.
        if (!_sessionService.HasActiveCashRegister())
        {
            ErrorMessage = "Nenhum caixa aberto.";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            // Cleared up front; if a later step throws, the list keeps the rows added before the
            // failure while the summary counters keep their previous values.
            Sales.Clear();

            // The null-forgiving Value relies on HasActiveCashRegister having returned true just
            // above.
            var cashRegisterId = _sessionService.CashRegisterId!.Value.ToString();

            // Buscar eventos OrderCreated do caixa atual
            var events = await _localEventRepository.GetEventsByCashRegisterAsync(cashRegisterId, "OrderCreated");
            var cancelledEvents = await _localEventRepository.GetEventsByCashRegisterAsync(cashRegisterId, "OrderCancelled");
            // A null result is treated as no cancellations.
            var cancelledReasons = BuildCancelledReasonMap(cancelledEvents ?? []);

            var totalRevenue = 0m;
            var validSales = 0;
            var cancelled = 0;
            var pendingSync = 0;
            var failedSync = 0;

            // Unreadable payloads map to null and OfType drops them, so one bad event is skipped
            // instead of failing the whole load.
            var mapped = events
                .Select(MapEventToSaleItem)
                .OfType<SaleHistoryItem>()
                .ToList();

            // Runs before the rows are added to Sales, so the list is filled with the variant
            // labels already applied.
            await ApplyVariantLabelsAsync(mapped);

            foreach (var i in mapped)
            {
                // Lookup is by exact, case-sensitive order id string. Example: two sales of 30 and
                // 20 with the first cancelled give CancelledCount 1, TotalSales 1 and TotalRevenue
                // 20.
                if (cancelledReasons.TryGetValue(i.OrderId, out var reason))
                {
                    i.IsCancelled = true;
                    i.CancellationReason = reason;
                    cancelled++;
                }
                else
                {
                    totalRevenue += i.Total;
                    validSales++;
                }

                Sales.Add(i);

                // Sync counters include cancelled sales, because they are counted after the
                // cancelled branch for every row.
                if (i.SyncStatus == SyncStatus.Pending)
                {
                    pendingSync++;
                }
                else if (i.SyncStatus == SyncStatus.Failed)
                {
                    failedSync++;
                }
            }

            // Takes the raw events as well as the built rows, because the per-sale fiscal document
            // opt-in is read again from the payloads.
            await ApplyFiscalStatusAsync(events);

            // Counters are published only at the end, so the summary does not show partial values
            // during the loop.
            TotalSales = validSales;
            CancelledCount = cancelled;
            HasAnySales = Sales.Count > 0;
            TotalRevenue = totalRevenue;
            PendingSyncCount = pendingSync;
            FailedSyncCount = failedSync;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao carregar vendas: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only products used by items that carry a VariantId are looked up, with one cache call per
    /// distinct product id. The resulting catalog is shared by all sales.
    /// </summary>
    private async Task ApplyVariantLabelsAsync(List<SaleHistoryItem> sales)
    {
        var referencedIds = sales
            .SelectMany(s => s.Payload?.Order.OrderItems ?? new List<OrderItemData>())
            .Where(i => i.VariantId.HasValue)
            .Select(i => i.ProductId)
            .Distinct()
            .ToList();
        // When no item anywhere has a variant, rows keep the labels built in MapEventToSaleItem.
        if (referencedIds.Count == 0) return;

        var catalog = new Dictionary<Guid, Core.Models.Products.ProductDetailDto>();
        foreach (var id in referencedIds)
        {
            var product = (await _productCacheRepository.GetProductByIdAsync(id.ToString()))
                ?.GetProductDetails();
            // Products missing from the cache are left out, so the lookup passed on returns null
            // for them.
            if (product != null) catalog[id] = product;
        }

        foreach (var sale in sales)
            ApplyVariantLabels(sale, id => catalog.GetValueOrDefault(id));
    }

    /// <summary>
    /// Aplica os rótulos com variante (descrição da fatura e componentes de combo) sobre
    /// os itens congelados no evento. Sem nova venda, sem payload mutado. Venda sem
    /// variante preserva o texto antigo — histórico já emitido não muda de cara.
    /// </summary>
    internal static void ApplyVariantLabels(SaleHistoryItem sale, Func<Guid, Core.Models.Products.ProductDetailDto?> catalog)
    {
        var orderItems = sale.Payload?.Order.OrderItems;
        // Sales without any variant item return untouched and keep their original summary and
        // variation texts.
        if (orderItems == null || !orderItems.Any(i => i.VariantId.HasValue)) return;

        // ItemsSummary is replaced as a whole whenever at least one item has a variant.
        sale.ItemsSummary = Core.Variants.SaleItemLabel.Summary(orderItems, catalog);
        // Payload items and display rows are paired by index, stopping at the shorter list;
        // MapEventToSaleItem builds one row per payload item in the same order.
        for (var i = 0; i < orderItems.Count && i < sale.OrderItems.Count; i++)
        {
            var variant = Core.Variants.SaleItemLabel.VariantText(orderItems[i], catalog);
            // An empty variant text keeps the VariationText that was built from the item's
            // Variation during mapping.
            if (!string.IsNullOrEmpty(variant)) sale.OrderItems[i].VariationText = variant;
        }
    }

    private async Task ApplyFiscalStatusAsync(List<LocalEvent> events)
    {
        // With no rows to classify, it returns before fetching the store.
        if (Sales.Count == 0) return;

        var store = _sessionService.StoreId is { } storeId
            ? await _productCacheRepository.GetStoreByIdAsync(storeId.ToString())
            : null;

        // A missing store (no StoreId in the session, or none cached) or a store with fiscal
        // emission off marks every sale NotEmitted without consulting fiscal documents.
        if (store == null || !store.IsFiscalActive)
        {
            foreach (var sale in Sales)
                sale.FiscalStatus = FiscalSaleStatus.NotEmitted;
            return;
        }

        // Keyed case-insensitively by aggregate id; a later event for the same id overwrites an
        // earlier one.
        var emissionRequested = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var evt in events)
        {
            try
            {
                // Each payload is deserialized again here, independently of MapEventToSaleItem.
                var payload = JsonSerializer.Deserialize<OrderCreatedEventPayload>(evt.Payload, JsonOptions);
                if (payload != null)
                    emissionRequested[evt.AggregateId] = payload.Order.EmitFiscalDocument;
            }
            catch
            {
                // payload ilegível: a venda fica sem opção de emissão registrada
            }
        }

        // One batched cache query covers all loaded order ids.
        var documents = await _fiscalDocumentCacheRepository.GetByOrderIdsAsync(
            Sales.Select(s => s.OrderId));

        foreach (var sale in Sales)
        {
            documents.TryGetValue(sale.OrderId, out var document);
            // The document is attached before the status checks, so a sale classified NotEmitted
            // below still keeps a cached document if one exists.
            sale.FiscalDocument = document;

            // Emissão que o cliente decidiu não fazer não é falha.
            if (!store.IsAutomaticEmission
                && emissionRequested.TryGetValue(sale.OrderId, out var wanted)
                && !wanted)
            {
                // Reached only when emission is not automatic and the payload explicitly asked for
                // no document. A sale whose payload could not be read has no entry and falls
                // through to the checks below.
                sale.FiscalStatus = FiscalSaleStatus.NotEmitted;
                continue;
            }

            if (document == null)
            {
                // Example: a synced sale with no cached document shows Failed; the same sale while
                // still pending or failed to sync shows InProgress.
                sale.FiscalStatus = sale.SyncStatus == SyncStatus.Synced
                    ? FiscalSaleStatus.Failed   // elegível, mas nada chegou à SEFAZ
                    : FiscalSaleStatus.InProgress; // aguarda a sincronização do caixa
                continue;
            }

            // Status strings are matched exactly and case-sensitively; any other value counts as
            // InProgress.
            sale.FiscalStatus = document.Status switch
            {
                "Authorized" => FiscalSaleStatus.Authorized,
                "Cancelled" => FiscalSaleStatus.Cancelled,
                "Rejected"
                    or "Failed" => FiscalSaleStatus.Failed,
                _ => FiscalSaleStatus.InProgress,
            };
        }
    }

    /// <summary>
    /// Enabled only when CanPrintSelectedDanfe holds; the body still checks the attached document,
    /// since CanExecute looks only at the row.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintSelectedDanfe))]
    private async Task PrintDanfeAsync()
    {
        var sale = SelectedSale;
        var document = sale?.FiscalDocument;
        // document.CanPrintDanfe is an extra gate beyond the row-level flag used by the command.
        if (sale == null || document == null || !document.CanPrintDanfe)
            return;

        try
        {
            // Disables this command until the finally block resets it, even when printing throws.
            IsPrintingDanfe = true;
            ErrorMessage = string.Empty;

            var store = _sessionService.StoreId is { } storeId
                ? await _productCacheRepository.GetStoreByIdAsync(storeId.ToString())
                : null;

            // A missing number or series prints as 0 and missing strings print as empty, and the
            // authorization time falls back to the sale's time. The store header prefers the legal
            // name over the trade name, unlike the reprints, which prefer the session store name.
            var data = new DanfeNfceData
            {
                Number = document.Number ?? 0,
                Series = document.Series ?? 0,
                AccessKey = document.AccessKey ?? string.Empty,
                ProtocolNumber = document.ProtocolNumber ?? string.Empty,
                AuthorizedAt = (document.AuthorizedAt ?? sale.OccurredAt).ToLocalTime(),
                QrCodeContent = document.QrCodeContent ?? string.Empty,
                ConsultationUrl = document.ConsultationUrl,
                Environment = ResolveEnvironment(document.QrCodeContent),
                IsContingency = document.EmissionType == "Contingency",
                IsCancelled = document.Status == "Cancelled",
                Sale = new SalesReceiptData
                {
                    StoreName = store?.LegalName ?? store?.Name ?? string.Empty,
                    Cnpj = store?.Cnpj,
                    IE = store?.IE,
                    Address = BuildStoreAddress(store),
                    OrderNumber = sale.ShortOrderId,
                    OrderDate = sale.OccurredAt,
                    Items = sale.OrderItems.Select(item => new SalesReceiptItem
                    {
                        ProductName = item.ProductName,
                        Quantity = item.Quantity,
                        UnitPrice = item.EffectivePrice,
                        TotalPrice = item.Subtotal,
                        VariationText = item.VariationText,
                        Addons = item.Addons,
                    }).ToList(),
                    Total = sale.Total,
                    Payments = sale.Payments.Select(p => new SalesReceiptPayment
                    {
                        Method = p.Method,
                        Amount = p.Amount,
                    }).ToList(),
                },
            };

            // A false return from the print service is treated as a printer problem and shown as a
            // message; exceptions go to the catch below.
            if (!await _printService.PrintDanfeNfceAsync(data))
                ErrorMessage = "Não foi possível imprimir o DANFE. Verifique a impressora.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao imprimir DANFE: {ex.Message}";
        }
        finally
        {
            IsPrintingDanfe = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanReprintSelectedSale))]
    private async Task PrintKitchenTicketAsync()
    {
        // Captured once, so the lambda prints this sale even if the selection changes while
        // printing.
        var sale = SelectedSale;
        // Run-time guard: rows without a parsed payload, or already cancelled, are not reprinted
        // regardless of the command's CanExecute.
        if (sale?.Payload == null || sale.IsCancelled)
            return;

        await ReprintAsync("a comanda", async () =>
        {
            var payload = sale.Payload!;
            // The catalog covers item products and combo components, so the lookup passed to the
            // builder can resolve both.
            var catalog = await LoadCatalogAsync(payload);
            var store = await GetStoreAsync();
            // The store name comes from the session first, then from the cached store, then empty.
            var data = SaleReprint.BuildKitchenTicket(payload, sale.OrderId, sale.OccurredAt,
                _sessionService.StoreName ?? store?.Name ?? string.Empty,
                id => catalog.GetValueOrDefault(id));
            // bypassEnabledCheck: true is passed on both reprints. What it changes is decided inside the print
            // service.
            return await _printService.PrintKitchenTicketAsync(data, bypassEnabledCheck: true);
        });
    }

    [RelayCommand(CanExecute = nameof(CanReprintSelectedSale))]
    private async Task PrintSalesReceiptAsync()
    {
        var sale = SelectedSale;
        if (sale?.Payload == null || sale.IsCancelled)
            return;

        await ReprintAsync("o cupom", async () =>
        {
            var payload = sale.Payload!;
            var catalog = await LoadCatalogAsync(payload);
            var store = await GetStoreAsync();
            // A cashier not found in the cache gives an empty name; Trim removes the stray space
            // when one name part is empty.
            var cashier = await _productCacheRepository.GetUserByIdAsync(payload.Order.CashierId.ToString());

            var receiptHeader = new SalesReceiptData
            {
                StoreName = _sessionService.StoreName ?? store?.Name ?? string.Empty,
                Cnpj = store?.Cnpj,
                IE = store?.IE,
                Address = BuildStoreAddress(store),
                CashierName = cashier == null ? string.Empty : $"{cashier.FirstName} {cashier.LastName}".Trim(),
            };

            // Payments are taken from the row, already translated to display names by
            // GetPaymentMethodName, and they also carry the store credit code.
            var data = SaleReprint.BuildSalesReceipt(payload, sale.OrderId, sale.OccurredAt,
                receiptHeader,
                sale.Payments.Select(p => new SalesReceiptPayment
                {
                    Method = p.Method,
                    Amount = p.Amount,
                    StoreCreditCode = p.StoreCreditCode,
                }),
                id => catalog.GetValueOrDefault(id));

            return await _printService.PrintSalesReceiptAsync(data, bypassEnabledCheck: true);
        });
    }

    /// <summary>
    /// Dispara a reimpressão: trava os comandos, imprime via <paramref name="print"/> e mostra
    /// erro se a impressora não confirmar. Exceção também vira mensagem: reimpressão nunca derruba a tela.
    /// </summary>
    private async Task ReprintAsync(string documentName, Func<Task<bool>> print)
    {
        try
        {
            // Raising IsReprinting disables both reprint commands through the attributes on the
            // field.
            IsReprinting = true;
            ErrorMessage = string.Empty;

            // documentName is spliced into both messages, so callers pass it with its article.
            if (!await print())
                ErrorMessage = $"Não foi possível imprimir {documentName}. Verifique a impressora.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao imprimir {documentName}: {ex.Message}";
        }
        finally
        {
            // Always reset, so the reprint commands re-enable after success, failure or exception.
            IsReprinting = false;
        }
    }

    /// <summary>
    /// Returns null when the session has no store or the store is not cached.
    /// </summary>
    private async Task<LocalStore?> GetStoreAsync() =>
        _sessionService.StoreId is { } storeId
            ? await _productCacheRepository.GetStoreByIdAsync(storeId.ToString())
            : null;

    /// <summary>Catálogo dos produtos dos itens e dos componentes de combo da venda.</summary>
    private async Task<Dictionary<Guid, Core.Models.Products.ProductDetailDto>> LoadCatalogAsync(OrderCreatedEventPayload payload)
    {
        // Item product ids plus the finished-product ids of combo components, deduplicated; items
        // without combo components contribute only their own id.
        var ids = payload.Order.OrderItems
            .Select(i => i.ProductId)
            .Concat(payload.Order.OrderItems
                .SelectMany(i => i.ComboComponents ?? [])
                .Select(c => c.FinishedProductId))
            .Distinct();

        var catalog = new Dictionary<Guid, Core.Models.Products.ProductDetailDto>();
        // Runs sequentially with one repository call per id; ids missing from the cache are
        // skipped, so lookups for them return null.
        foreach (var id in ids)
        {
            var product = (await _productCacheRepository.GetProductByIdAsync(id.ToString()))
                ?.GetProductDetails();
            if (product != null) catalog[id] = product;
        }

        return catalog;
    }

    /// <summary>
    /// Lê o ambiente da autorização da própria URL do QR Code, guardada no ato da emissão.
    /// </summary>
    internal static int ResolveEnvironment(string? qrCodeContent)
    {
        // Empty or missing QR content defaults to 1.
        if (string.IsNullOrWhiteSpace(qrCodeContent)) return 1;

        // Captures the value of the p query parameter, up to the next ampersand.
        var match = Regex.Match(qrCodeContent, @"[?&]p=([^&]+)");
        if (!match.Success) return 1;

        var fields = Uri.UnescapeDataString(match.Groups[1].Value).Split('|');
        // The value is URL-decoded and split on pipes, and only a third field equal to 2 gives 2.
        // Example: p=ABC%7C2%7C2 decodes to ABC|2|2, fields[2] is 2, so the result is 2; p=ABC|2
        // has only two fields, so the result is 1.
        return fields.Length > 2 && fields[2].Trim() == "2" ? 2 : 1;
    }

    private static string? BuildStoreAddress(LocalStore? store)
    {
        if (store == null) return null;

        // Street and number are joined with a comma, skipping blanks.
        var line = string.Join(", ", new[] { store.FiscalStreet, store.FiscalNumber }
            .Where(p => !string.IsNullOrWhiteSpace(p)));

        var parts = new[]
        {
            line,
            store.FiscalNeighborhood,
            string.Join("/", new[] { store.FiscalCity, store.FiscalUF }
                .Where(p => !string.IsNullOrWhiteSpace(p))),
        };

        // Blank parts are dropped before joining. Example: street Rua A, number 10, neighborhood
        // Centro, city Cidade and UF SP give Rua A, 10 - Centro - Cidade/SP; with only UF set the
        // result is SP.
        var address = string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        // All fields blank yields null rather than an empty string.
        return string.IsNullOrWhiteSpace(address) ? null : address;
    }

    /// <summary>
    /// Registra o cancelamento da venda selecionada via OrderService.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelSelectedSale))]
    private async Task CancelSaleAsync()
    {
        var sale = SelectedSale;
        // Re-checks the selection, cancelled state and permission at run time in addition to
        // CanExecute.
        if (sale == null || sale.IsCancelled || !CanCancelSales)
        {
            return;
        }

        // Order ids are kept as the event's aggregate id string, so an id that is not a GUID stops
        // here with a message.
        if (!Guid.TryParse(sale.OrderId, out var orderId))
        {
            ErrorMessage = "Não foi possível identificar a venda selecionada.";
            return;
        }

        // Checked before the dialog, so the user is not asked for a reason on a sale that cannot
        // be cancelled.
        if (await HasReturnOnServerAsync(orderId))
        {
            ErrorMessage = "Esta venda tem devolução registrada e não pode ser cancelada.";
            return;
        }

        // The dialog's notice is chosen from the sale's fiscal status and document at the current
        // UTC time, and the main window owns the dialog.
        var dialog = new CancelSaleDialog(
            SaleCancellationNotice.For(sale.FiscalStatus, sale.FiscalDocument, DateTime.UtcNow))
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };

        // ShowDialog returns a nullable bool; anything but true, including closing the window,
        // aborts without cancelling.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await _orderService.CancelOrderAsync(
                orderId,
                reason: dialog.Reason,
                returnToStock: dialog.ReturnToStock);

            // Reloading rebuilds every row, so the new cancellation event is reflected in the
            // flags and totals.
            await LoadSalesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erro ao cancelar venda: {ex.Message}";
        }
    }

    /// <summary>
    /// True quando o servidor tem devolução registrada desta venda. Sem serviço de
    /// vale-troca ou sem loja na sessão, não bloqueia o cancelamento.
    /// </summary>
    private async Task<bool> HasReturnOnServerAsync(Guid orderId)
    {
        // Without the store credit service or a store in the session, the check is skipped and
        // cancellation is allowed.
        if (_storeCreditService == null || _sessionService.StoreId is not { } storeId)
            return false;

        return StoreCreditRules.BlocksCancel(
            await _storeCreditService.GetReturnedAmountAsync(storeId, orderId));
    }

    /// <summary>
    /// Constrói um mapa OrderId -> Motivo a partir dos eventos OrderCancelled.
    /// </summary>
    private static Dictionary<string, string?> BuildCancelledReasonMap(
        IEnumerable<LocalEvent> cancelledEvents)
    {
        // Uses the default comparer, so order ids match case-sensitively in LoadSalesAsync.
        var result = new Dictionary<string, string?>();

        foreach (var evt in cancelledEvents)
        {
            string? reason = null;

            try
            {
                // A payload that fails to parse still marks the order cancelled, only with a null
                // reason.
                var payload = JsonSerializer.Deserialize<OrderCancelledEventPayload>(
                    evt.Payload, JsonOptions);
                reason = payload?.Reason;
            }
            catch
            {
                // se falhar, deixa motivo nulo
            }

            // Indexer assignment: a repeated cancellation event for the same order keeps the last
            // reason read instead of throwing.
            result[evt.AggregateId] = reason;
        }

        return result;
    }

    /// <summary>
    /// Mapeia um LocalEvent para um SaleHistoryItem
    /// </summary>
    private SaleHistoryItem? MapEventToSaleItem(LocalEvent evt)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<OrderCreatedEventPayload>(evt.Payload, JsonOptions);
            if (payload == null) return null;

            // ItemCount sums quantities, not lines: 2x A and 1x B give 3.
            var itemCount = payload.Order.OrderItems.Sum(i => i.Quantity);
            // The total comes from payments, not from item prices. Example: payments of 30 and
            // 12.50 give 42.50.
            var total = payload.Payments.Sum(p => p.Amount);

            // Resumo de itens
            var itemsSummary = string.Join(", ",
                payload.Order.OrderItems.Select(i => $"{i.Quantity}x {i.ProductName}"));

            // Método de pagamento
            var paymentSummary = string.Join(" | ",
                payload.Payments.Select(p => $"{GetPaymentMethodName(p.Method)}: R$ {p.Amount:N2}"));

            // Status de sincronização
            var syncStatus = GetSyncStatus(evt);

            // Timestamps are converted to local time when the row is built.
            return new SaleHistoryItem
            {
                OrderId = evt.AggregateId,
                OccurredAt = evt.OccurredAt.ToLocalTime(),
                ItemCount = itemCount,
                Total = total,
                ItemsSummary = itemsSummary,
                PaymentSummary = paymentSummary,
                SyncStatus = syncStatus,
                SyncedAt = evt.SyncedAt?.ToLocalTime(),
                RetryCount = evt.RetryCount,
                LastErrorMessage = evt.LastErrorMessage,
                Payload = payload,
                OrderItems = payload.Order.OrderItems.Select(i => new SaleOrderItem
                {
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.ProductBasePrice,
                    VariationText = i.Variation != null ? $"{i.Variation.VariationType}: {i.Variation.VariationValue}" : null,
                    VariationAdjustment = i.Variation?.PriceAdjustment ?? 0,
                    Addons = i.Addons?.Select(a => $"{a.Name} (R$ {a.EffectivePrice:N2})").ToList() ?? [],
                }).ToList(),
                Payments = payload.Payments.Select(p => new SalePayment
                {
                    Method = GetPaymentMethodName(p.Method),
                    Amount = p.Amount,
                    StoreCreditCode = p.StoreCredit?.Code,
                }).ToList(),
            };
        }
        catch
        {
            // Any exception, such as malformed JSON or a null nested object, becomes null, so
            // LoadSalesAsync skips the event.
            return null;
        }
    }

    private static SyncStatus GetSyncStatus(LocalEvent evt)
    {
        // A sync timestamp takes precedence, so an event synced after many retries still counts as
        // Synced.
        if (evt.SyncedAt.HasValue)
            return SyncStatus.Synced;

        // Unsynced events at or above the retry limit are Failed; below it they are Pending.
        if (evt.RetryCount >= Core.Services.PendingSalesGuard.MaxSyncRetryCount)
            return SyncStatus.Failed;

        return SyncStatus.Pending;
    }

    /// <summary>
    /// Matching is case-insensitive via ToLowerInvariant, and unknown codes are shown unchanged.
    /// Example: CreditCard maps to Crédito, while giftcard stays giftcard.
    /// </summary>
    private static string GetPaymentMethodName(string method) => method.ToLowerInvariant() switch
    {
        "cash" => "Dinheiro",
        "debitcard" => "Débito",
        "creditcard" => "Crédito",
        "pix" => "PIX",
        "voucherfood" => "Alimentação",
        "vouchermeal" => "Refeição",
        "storecredit" => "Vale-troca",
        "card" => "Cartão",
        "foodallowance" => "VA/VR",
        _ => method,
    };
}
