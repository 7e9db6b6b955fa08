/*
 * Keeps the local point-of-sale database and the backend in step. It pushes locally recorded
 * events up, pulls incremental reference data down (products, categories, users, stores, payment
 * methods, fiscal documents) and, when the app runs on an offline session, trades that session for
 * a server token. FullSyncAsync runs these phases in a fixed order: session exchange, event push,
 * a fetch anchored to a per-store checkpoint, then a cancelled-order backstop for the active cash
 * register. HardSyncAsync wipes the product cache and cached images, then fetches everything from
 * scratch. Some state lives on the instance across cycles so that repeated syncs do not resend the
 * same message: the last-fetch failure flag, the last compatibility notice, and the last cash
 * register seen closed or detached. Most failures are caught and turned into result flags,
 * progress reports or error records on events rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Endpoints;
using Brilalin.LordaZo.Core.Extensions;
using Brilalin.LordaZo.Core.Models.Orders;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Variants;
using Brilalin.LordaZo.Infrastructure;
using CommunityToolkit.Mvvm.Messaging;
using Brilalin.LordaZo.Core.Messages;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Data;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Serviço de sincronização entre backend e banco local
/// </summary>
public class SyncService : ISyncService
{
    private readonly ApiClient _apiClient;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventPublisher _eventPublisher;
    private readonly IImageCacheService _imageCacheService;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Text of the last compatibility notice that was sent. Each new notice is compared with it so
    /// that an unchanged notice is not sent again on every sync.
    /// </summary>
    private string? _lastCompatibilityNotice;
    /// <summary>
    /// Stays false until the first notice is sent, so the first sync always publishes, even when
    /// the notice built from the response is null.
    /// </summary>
    private bool _compatibilityNoticePublished;
    // Set when the most recent reference-data fetch got no answer or ended in an exception.
    private bool _lastFetchFailed;
    /// <summary>
    /// Supplies the offline flag, local session id, user, store, terminal id and image preferences.
    /// It is also written to when an offline session is upgraded to a server session.
    /// </summary>
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Token storage and the context factory are used only by the offline-session exchange. One
    /// saves the new tokens; the other reads and updates the LocalSessions and LocalUsers tables.
    /// </summary>
    private readonly TokenStorage _tokenStorage;
    private readonly IDbContextFactory<PosLocalDbContext> _dbFactory;

    // Download em paralelo, mas com concorrência limitada para não sobrecarregar
    // o servidor de imagens nem a CPU do terminal (cada download envolve
    // leitura de conteúdo + redimensionamento + escrita em disco).
    private const int ImageDownloadConcurrency = 4;

    /// <summary>
    /// Raised when reference data (products, categories, users) has been updated from the backend
    /// and listeners should refresh in-memory caches.
    /// </summary>
    public event EventHandler? ReferenceDataUpdated;

    /// <summary>
    /// Raised when the sync is completed - listeners can check for remote operations
    /// </summary>
    public event EventHandler? SyncCompleted;

    /// <summary>
    /// Only stores the injected services. Repositories are resolved later through the scope
    /// factory, in a fresh scope for each operation.
    /// </summary>
    public SyncService(
        ApiClient apiClient, 
        IServiceScopeFactory scopeFactory,
        IEventPublisher eventPublisher,
        IImageCacheService imageCacheService,
        IMessenger messenger,
        ISessionService sessionService,
        TokenStorage tokenStorage,
        IDbContextFactory<PosLocalDbContext> dbFactory)
    {
        _apiClient = apiClient;
        _scopeFactory = scopeFactory;
        _eventPublisher = eventPublisher;
        _imageCacheService = imageCacheService;
        _messenger = messenger;
        _sessionService = sessionService;
        _tokenStorage = tokenStorage;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Synchronization orchestrator driven by business phases.
    /// </summary>
    public async Task<SyncResult> FullSyncAsync(Guid storeId,
        Guid? activeCashRegisterId = null,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Starts as a failure, so every early return below reports Success = false. It is flipped
        // only after all phases have run without an escaping exception.
        var result = new SyncResult { Success = false };

        try
        {
            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.PreparingSession,
                StepIndex = 1,
                StepName = "Preparando sessão",
                Percentage = 0
            });

            // Offline sessions are exchanged early, before any data phase, so the
            // device already owns a real token for every subsequent push/pull below.
            // A rejection or a deferred exchange ends the sync here.
            if (_sessionService.IsOffline)
            {
                // NotNeeded and Upgraded both fall through to the push phase. Only Rejected and
                // Deferred stop the cycle here.
                var exchange = await TryExchangeLocalSessionAsync(cancellationToken);
                if (exchange == ExchangeOutcome.Rejected)
                {
                    progress?.Report(new SyncProgress
                    {
                        Phase = SyncPhase.Failed,
                        StepIndex = 1,
                        StepName = "Sessão rejeitada",
                        ErrorMessage = "A sessão offline foi rejeitada pelo servidor.",
                        Percentage = 0
                    });
                    return result;
                }

                if (exchange == ExchangeOutcome.Deferred)
                {
                    progress?.Report(new SyncProgress
                    {
                        Phase = SyncPhase.Failed,
                        StepIndex = 1,
                        StepName = "Sem conexão com o servidor",
                        ErrorMessage = "Não foi possível validar a sessão com o servidor.",
                        Percentage = 0
                    });
                    return result;
                }
            }

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.PushingEvents,
                StepIndex = 2,
                StepName = "Enviando vendas pendentes",
                Percentage = 10
            });

            // A failed push does not stop the sync. The outcome is recorded and the fetch still
            // runs, so a terminal with a stuck event keeps receiving catalog updates.
            var pushOutcome = await PushPendingEventsAsync(ignoreBackoff: false, cancellationToken: cancellationToken);
            result.EventsSynced = pushOutcome.Synced;
            result.PushFailed = pushOutcome.Failed;

            // Read before the fetch. It is null on the first sync for this store, and the fetch
            // then requests everything.
            var lastSyncTimestamp = await GetLastSyncTimestampAsync(storeId);

            var updated = await FetchReferenceDataFromBackendAsync(storeId, lastSyncTimestamp, activeCashRegisterId, progress, cancellationToken);
            result.ReferenceDataUpdated = updated;

            // The backstop runs only when the caller names an active cash register. Without one
            // there is no register to query orders for.
            if (activeCashRegisterId.HasValue)
            {
                // Backstop for remote cancellations of orders on the active cash register.
                await ReconcileCancelledOrdersAsync(storeId, activeCashRegisterId.Value, cancellationToken);
            }

            // Set even when the push failed or the fetch returned false. Callers read PushFailed
            // and ReferenceDataUpdated for those outcomes. Success stays false only when the
            // session step stopped the run or an exception escaped a phase.
            result.Success = true;

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.Completed,
                StepIndex = 5,
                StepName = "Sincronização concluída",
                Percentage = 100
            });

            return result;
        }
        catch (Exception ex)
        {
            // Any exception not handled inside the phases lands here. Values already written into
            // result, such as EventsSynced, are kept alongside the message.
            result.ErrorMessage = ex.Message;
            
            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.Failed,
                StepIndex = 0,
                StepName = "Falha na sincronização",
                ErrorMessage = ex.Message,
                Percentage = 0
            });

            return result;
        }
    }

    /// <summary>
    /// Sincroniza eventos locais pendentes para o backend
    /// </summary>
    public async Task<int> SyncEventsToBackendAsync(int batchSize = 50, CancellationToken cancellationToken = default)
    {
        // Runs a single round and does not drain the queue. It returns only the number of events
        // the backend confirmed, so a failed or empty round gives 0.
        return (await PushRoundAsync(batchSize, ignoreBackoff: false, cancellationToken: cancellationToken)).Synced;
    }

    /// <summary>
    /// Drains every push-eligible event until none remain (or a round makes no
    /// progress), so the returned outcome reflects whether *any* pending event
    /// still failed — never just the last batch. A single FullSync can cross the
    /// 50-event batch size.
    /// </summary>
    public async Task<Brilalin.LordaZo.Core.Models.Sync.PushOutcome> PushPendingEventsAsync(bool ignoreBackoff = false, CancellationToken cancellationToken = default)
    {
        var synced = 0;
        const int MaxRounds = 10; // 10 × 50 = 500 events per sync cycle

        // Example, assuming confirmed events are no longer returned as unsynced: with 120 ready
        // events all confirmed, rounds send 50, 50 and 20. A fourth round finds nothing to send
        // and ends the loop with synced = 120.
        for (var round = 0; round < MaxRounds; round++)
        {
            var result = await PushRoundAsync(batchSize: 50, ignoreBackoff: ignoreBackoff, cancellationToken: cancellationToken);
            synced += result.Synced;

            // A failure in any round returns at once with the total confirmed so far. Failed
            // therefore reflects any failing batch in this drain, not only the last one.
            if (result.Failed)
            {
                return new Brilalin.LordaZo.Core.Models.Sync.PushOutcome(synced, Failed: true);
            }

            // Nothing ready to send, or nothing was confirmed: further rounds
            // would only repeat the same attempt.
            if (result.Sent == 0 || result.Synced == 0)
            {
                break;
            }
        }

        return new Brilalin.LordaZo.Core.Models.Sync.PushOutcome(synced, Failed: false);
    }

    /// <summary>
    /// Synced is the number of events the backend confirmed, Failed marks any error in the round,
    /// and Sent is how many events were selected and posted. Sent lets the drain loop tell "nothing
    /// ready" apart from "sent but unconfirmed".
    /// </summary>
    private readonly record struct PushRound(int Synced, bool Failed, int Sent);

    /// <summary>
    /// Performs one push attempt. It loads candidate events, picks the ready ones, posts them to
    /// /sync/events, and records on each event either its confirmation or an error with a retry
    /// count.
    /// </summary>
    private async Task<PushRound> PushRoundAsync(int batchSize, bool ignoreBackoff, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var eventRepository = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();

        // Reads a candidate window of at least 200 events: the default batchSize of 50 reads 200,
        // and a batchSize of 300 reads 300. The selection step below narrows this window.
        var unsyncedEvents = await eventRepository.GetUnsyncedEventsAsync(Math.Max(batchSize, 200));
        if (unsyncedEvents.Count == 0)
        {
            return new PushRound(0, false, 0);
        }

        // SyncPushBatch.Select decides which candidates go out in this round, using the current
        // UTC time, batchSize and the ignoreBackoff flag. An empty selection ends the round
        // without any HTTP call.
        var readyEvents = SyncPushBatch.Select(unsyncedEvents, DateTime.UtcNow, batchSize, ignoreBackoff);
        if (readyEvents.Count == 0)
        {
            return new PushRound(0, false, 0);
        }

        // Captured before the HTTP call, so every return path, including the exception handlers,
        // reports how many events were attempted.
        var sent = readyEvents.Count;

        try
        {
            // Convert local events to DTOs
            var syncEventDtos = readyEvents.Select(MapToSyncEventDto).ToList();

            // Create payload
            var payload = new SyncEventsRequest
            {
                Events = syncEventDtos,
                DeviceId = _eventPublisher.GetDeviceId()
            };

            // Send to backend - this will throw if HTTP call fails
            var response = await _apiClient.PostRawAsync("/sync/events", payload);

            if (!response.IsSuccessStatusCode)
            {
                // Examples: 400, 403, 404, 409 or 422 count as deterministic rejections and raise
                // RetryCount by one, so an event at 2 becomes 3. A 401, 408, 429, any 5xx or a 3xx
                // leaves it at 2.
                var statusCode = (int)response.StatusCode;
                var responseBody = await ReadResponseBodySafelyAsync(response);

                // A 4xx rejection is deterministic: retrying the identical payload can only
                // fail the same way, so count it as a failed attempt now rather than letting
                // the event wedge silently. Transient statuses (401/429/408/5xx) keep their
                // counters untouched and simply retry after the backoff window.
                var isClientError = statusCode >= 400 && statusCode < 500
                    && statusCode != 401
                    && statusCode != 408
                    && statusCode != 429;

                // The error text always names the status code. The formatted, length-bounded body
                // is appended on a new line only when the response had content.
                var errorMessage = string.IsNullOrWhiteSpace(responseBody)
                    ? $"Sync failed with HTTP {statusCode}"
                    : $"Sync failed with HTTP {statusCode}\n{responseBody}";

                // Every selected event receives the same error, because a non-success status
                // rejects the whole request rather than any single event.
                foreach (var localEvent in readyEvents)
                {
                    await eventRepository.UpdateEventSyncErrorAsync(
                        localEvent.EventId, errorMessage, isClientError ? localEvent.RetryCount + 1 : localEvent.RetryCount);
                }

                return new PushRound(0, true, sent);
            }

            // Case-insensitive parsing lets the response's property names match the DTO regardless
            // of casing.
            var syncResponse = await response.Content.ReadFromJsonAsync<SyncEventsResponse>(
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // An unreadable success body is treated as transient: the events are marked with an
            // error, their retry counts stay unchanged, and they are sent again later.
            if (syncResponse == null)
            {
                foreach (var localEvent in readyEvents)
                {
                    await eventRepository.UpdateEventSyncErrorAsync(localEvent.EventId, "Sync response could not be parsed", localEvent.RetryCount);
                }
                return new PushRound(0, true, sent);
            }

            // Confirmations are written before failures are processed, so events the backend
            // accepted are marked synced even when others in the same batch were refused.
            if (syncResponse.SuccessfulEventIds.Count > 0)
            {
                await eventRepository.MarkEventsAsSyncedAsync(syncResponse.SuccessfulEventIds);
            }

            // Per-event refusals always raise the retry count, because the backend judged that
            // specific event. Failed ids that do not match an event in this batch are skipped.
            foreach (var failedEvent in syncResponse.FailedEvents)
            {
                var localEvent = readyEvents.FirstOrDefault(e => e.EventId == failedEvent.EventId);
                if (localEvent != null)
                {
                    await eventRepository.UpdateEventSyncErrorAsync(
                        failedEvent.EventId,
                        failedEvent.ErrorMessage,
                        localEvent.RetryCount + 1
                    );
                }
            }

            // Failed is true when even one event was refused, while Synced still counts the
            // confirmed ones. On that signal PushPendingEventsAsync stops draining.
            return new PushRound(syncResponse.SuccessfulEventIds.Count, syncResponse.FailedEvents.Count > 0, sent);
        }
        catch (HttpRequestException)
        {
            // An unreachable backend is transient: each event records the network error and keeps
            // its retry count.
            foreach (var localEvent in readyEvents)
            {
                await eventRepository.UpdateEventSyncErrorAsync(localEvent.EventId, "Network error - backend unreachable", localEvent.RetryCount);
            }
            return new PushRound(0, true, sent);
        }
        catch (Exception ex)
        {
            // Any other exception, for example while building the payload or reading the response,
            // is stored on each event as its message, with the retry count unchanged.
            foreach (var localEvent in readyEvents)
            {
                await eventRepository.UpdateEventSyncErrorAsync(localEvent.EventId, ex.Message, localEvent.RetryCount);
            }
            return new PushRound(0, true, sent);
        }
    }

    /// <summary>
    /// Busca dados atualizados do backend (produtos, categorias, usuários) e salva no SQLite
    /// </summary>
    /// <param name="storeId">ID da loja</param>
    /// <param name="since">Timestamp da última sincronização (null para pegar tudo)</param>
    public async Task<bool> FetchReferenceDataFromBackendAsync(
        Guid storeId,
        DateTime? since = null,
        Guid? activeCashRegisterId = null,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Reset at the start, so HardSyncAsync reads the outcome of this call only, not an earlier
        // one.
        _lastFetchFailed = false;
        try
        {
            // Quando since é null, use uma data muito antiga para forçar sync completo
            string sinceStr;
            // With no checkpoint, a fixed early timestamp is sent so the backend treats the
            // request as a full download.
            if (since == null)
            {
                // Força sync completo com data antiga ISO
                sinceStr = "2000-01-01T00:00:00Z";
            }
            else
            {
                // Garante que a data está em UTC antes de enviar
                var sinceUtc = DateTime.SpecifyKind(since.Value, DateTimeKind.Utc);
                // SpecifyKind relabels the value as UTC without shifting it, so a stored 10:00 of
                // unspecified kind is sent as 10:00Z. The "o" round-trip format keeps full
                // precision and the trailing Z.
                sinceStr = sinceUtc.ToString("o");
            }
            
            // The storeId is always sent. The active cash register and the terminal id are
            // appended only when present, and the register controls whether the response carries
            // an ActiveCashRegister snapshot.
            var url = $"/sync/updates?since={sinceStr}&storeId={storeId}";
            if (activeCashRegisterId.HasValue)
            {
                url += $"&activeCashRegisterId={activeCashRegisterId.Value}";
            }
            // Only sessions bound to a POS terminal send a terminal id.
            if (_sessionService.PosTerminalId is { } appTerminalId
                && appTerminalId != Guid.Empty)
            {
                url += $"&posTerminalId={appTerminalId}";
            }

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.FetchingUpdates,
                StepIndex = 3,
                StepName = "Baixando catálogo da loja",
                DetailMessage = "Aguardando resposta do servidor...",
                Percentage = 20
            });

            // A null result is treated like a failure: the flag is set and the cache, the
            // checkpoint and both events are left untouched.
            var response = await _apiClient.GetAsync<SyncUpdatesResponse>(url, CancellationToken.None);

            if (response == null)
            {
                _lastFetchFailed = true;
                return false;
            }

            // Both notifications are sent before any cache write, so the cash-register and
            // compatibility messages still go out when a later cache step throws.
            HandleActiveCashRegisterSnapshot(activeCashRegisterId, response.ActiveCashRegister);
            PublishClientCompatibility(response.ClientCompatibility);

            using var scope = _scopeFactory.CreateScope();
            var cacheRepository = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();

            // Deletions are applied first, and only non-deleted products are mapped and upserted,
            // so tombstoned ids never reach the upsert.
            if (response.Products.Count > 0)
            {
                var deletedProductIds = response.Products
                    .Where(p => p.IsDeleted)
                    .Select(p => p.ProductId.ToString())
                    .ToList();

                if (deletedProductIds.Count > 0)
                {
                    await cacheRepository.DeleteProductsAsync(deletedProductIds);
                }

                // FindAll keeps the server's order, and the parallel mapping below writes into
                // matching indexes.
                var liveProducts = response.Products.FindAll(p => !p.IsDeleted);
                var productTotal = liveProducts.Count;

                // Downloads/resizes happen in parallel, with limited concurrency.
                var mapped = new LocalProduct?[productTotal];
                var processed = 0;
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, productTotal),
                    new ParallelOptions { MaxDegreeOfParallelism = ImageDownloadConcurrency, CancellationToken = cancellationToken },
                    async (i, ct) =>
                    {
                        mapped[i] = await MapToLocalProductAsync(liveProducts[i], ct);
                        // Interlocked.Increment gives each finished product a unique count in
                        // completion order. Products fill the 30–80% band: with 4 products, done =
                        // 2 gives 30 + 50 × 2 / 4 = 55. With 0 products the loop has no
                        // iterations, so the division never runs.
                        var done = Interlocked.Increment(ref processed);
                        progress?.Report(new SyncProgress
                        {
                            Phase = SyncPhase.DownloadingImages,
                            StepIndex = 4,
                            StepName = "Baixando produtos e imagens",
                            DetailMessage = $"Produto {done} de {productTotal}",
                            Percentage = 30d + 50d * done / productTotal
                        });
                    });

                // Removes any empty slots, so only mapped products reach the upsert.
                var localProducts = mapped.Where(p => p != null).ToList();

                if (localProducts.Count > 0)
                {
                    await cacheRepository.UpsertProductsAsync(localProducts!);
                }

                try
                {
                    // Rebuilds barcodes from each product's detail JSON. Every upserted product id
                    // is passed, including products without barcodes, together with the codes
                    // collected below. Errors here are caught so the catalog itself still saves.
                    var productIds = new List<string>(localProducts.Count);
                    var localBarcodes = new List<LocalBarcode>();

                    foreach (var localProduct in localProducts)
                    {
                        productIds.Add(localProduct.ProductId);

                        // Products whose details cannot be read, or that have no barcodes, still
                        // contribute their id but add no barcode rows.
                        var details = localProduct.GetProductDetails();
                        if (details?.Barcodes == null || details.Barcodes.Count == 0)
                        {
                            continue;
                        }

                        foreach (var barcode in details.Barcodes)
                        {
                            // Blank codes are skipped and the rest are trimmed, so a stored code
                            // compares equal to the same code read without padding.
                            if (string.IsNullOrWhiteSpace(barcode.Code)) continue;

                            localBarcodes.Add(new LocalBarcode
                            {
                                BarcodeId = barcode.Id.ToString(),
                                Code = barcode.Code.Trim(),
                                ProductId = localProduct.ProductId,
                                VariationId = barcode.VariationId?.ToString(),
                                VariantId = barcode.VariantId?.ToString(),
                                StoreId = localProduct.StoreId,
                                IsPrimary = barcode.IsPrimary
                            });
                        }
                    }

                    await cacheRepository.ReplaceProductBarcodesAsync(productIds, localBarcodes);
                }
                catch (Exception barcodeEx)
                {
                    // Falha em barcodes locais não deve interromper catálogo principal.
                }
            }

            // Categories follow the same pattern as products: apply deletions, map live entries in
            // parallel into indexed slots, then upsert.
            if (response.Categories.Count > 0)
            {
                var deletedCategoryIds = response.Categories
                    .Where(c => c.IsDeleted)
                    .Select(c => c.CategoryId.ToString())
                    .ToList();

                if (deletedCategoryIds.Count > 0)
                {
                    await cacheRepository.DeleteCategoriesAsync(deletedCategoryIds);
                }

                // Drops deleted entries and any category named "insumos" in any letter case, so
                // such a category is never upserted. Deletions above still apply to it.
                var filteredCategories = response.Categories.FindAll(
                    c => !c.IsDeleted
                        && !string.Equals(c.Name, "insumos", StringComparison.OrdinalIgnoreCase));
                var categoryTotal = filteredCategories.Count;
                var mappedCategories = new LocalCategory?[categoryTotal];
                var categoriesProcessed = 0;
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, categoryTotal),
                    new ParallelOptions { MaxDegreeOfParallelism = ImageDownloadConcurrency, CancellationToken = cancellationToken },
                    async (i, ct) =>
                    {
                        mappedCategories[i] = await MapToLocalCategoryAsync(filteredCategories[i], ct);
                        var done = Interlocked.Increment(ref categoriesProcessed);
                        // Categories fill the 80–90% band. Math.Max guards the division, and 3
                        // categories at done = 3 give 80 + 10 × 3 / 3 = 90%.
                        progress?.Report(new SyncProgress
                        {
                            Phase = SyncPhase.DownloadingImages,
                            StepIndex = 4,
                            StepName = "Baixando categorias",
                            DetailMessage = categoryTotal > 0 ? $"Categoria {done} de {categoryTotal}" : null,
                            Percentage = 80d + 10d * done / Math.Max(1, categoryTotal)
                        });
                    });
                var localCategories = mappedCategories.Where(c => c != null).ToList();

                if (localCategories.Count > 0)
                {
                    await cacheRepository.UpsertCategoriesAsync(localCategories!);
                }
            }

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.Saving,
                StepIndex = 5,
                StepName = "Salvando dados localmente",
                Percentage = 92
            });

            // Users and stores are mapped synchronously; neither involves image downloads.
            if (response.Users.Count > 0)
            {
                var localUsers = response.Users.Select(MapToLocalUser).ToList();
                await cacheRepository.UpsertUsersAsync(localUsers);
            }

            if (response.Stores.Count > 0)
            {
                var localStores = response.Stores.Select(MapToLocalStore).ToList();
                await cacheRepository.UpsertStoresAsync(localStores);
            }

            // Reconcile the store's payment methods against the backend snapshot.
            if (response.PaymentMethods.Count > 0)
            {
                // Reconciliation runs only when the response carries payment methods, so an empty
                // list leaves the stored methods for this store as they are.
                var paymentMethodCache = scope.ServiceProvider.GetRequiredService<IPaymentMethodCacheRepository>();
                var localPaymentMethods = response.PaymentMethods.Select(MapToLocalPaymentMethod).ToList();
                await paymentMethodCache.ReconcileStoreAsync(storeId.ToString(), localPaymentMethods, cancellationToken);
            }

            if (response.FiscalDocuments.Count > 0)
            {
                // Fiscal documents are upserted only when present. Nothing is deleted here.
                var fiscalDocumentCache = scope.ServiceProvider.GetRequiredService<IFiscalDocumentCacheRepository>();
                await fiscalDocumentCache.UpsertAsync(
                    response.FiscalDocuments.Select(MapToLocalFiscalDocument),
                    cancellationToken);
            }

            // Anchor the next incremental sync to the server's sync/updates clock.
            await UpdateLastSyncTimestampAsync(response.SyncTimestamp, storeId);

            // Raised after every fetch that reaches this point, even one that brought no changes,
            // so listeners can check for remote operations each cycle.
            SyncCompleted?.Invoke(this, EventArgs.Empty);

            // Payment methods and fiscal documents do not count here. A response carrying only
            // those returns false and does not raise ReferenceDataUpdated. A failed fetch also
            // returns false; _lastFetchFailed is what tells the two apart.
            var hasData = response.Products.Count > 0 || response.Categories.Count > 0 || response.Users.Count > 0 || response.Stores.Count > 0;
            if (hasData)
            {
                ReferenceDataUpdated?.Invoke(this, EventArgs.Empty);
            }
            
            return hasData;
        }
        catch (HttpRequestException)
        {
            // The checkpoint is written only after all cache writes, so a failure before that
            // point leaves it unchanged and the next incremental sync asks again from the old
            // timestamp. Cache writes already made stay in place.
            _lastFetchFailed = true;
            return false;
        }
        catch (Exception)
        {
            // Any other exception ends the same way as a network error: the flag is set and false
            // is returned.
            _lastFetchFailed = true;
            return false;
        }
    }

    /// <summary>
    /// Records a remote-cancel event for any order of the cash register that the backend
    /// marks cancelled and that the local event log has not yet recorded as cancelled.
    /// </summary>
    private async Task ReconcileCancelledOrdersAsync(Guid storeId, Guid cashRegisterId, CancellationToken cancellationToken)
    {
        try
        {
            // Lists the orders of the active cash register. The cancellation token is honored
            // here, and cancellation lands in the catch below.
            var orders = await _apiClient.GetAsync<List<OrderSummaryResponse>>(
                $"/{storeId}/orders/cash-register/{cashRegisterId}", cancellationToken);
            // An empty or missing list means there is nothing to reconcile.
            if (orders == null || orders.Count == 0)
            {
                return;
            }

            var cancelled = orders.Where(o => o.IsCancelled).ToList();
            if (cancelled.Count == 0)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var eventRepository = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();
            var deviceId = _eventPublisher.GetDeviceId();

            foreach (var order in cancelled)
            {
                // Loads the local event history of this order, which ShouldRecordRemoteCancel
                // checks before anything is written.
                var localEvents = await eventRepository.GetEventsByAggregateAsync(order.OrderId.ToString(), "Order");

                // Orders that SyncReconciliation.ShouldRecordRemoteCancel does not approve against
                // their local history are skipped, so an order is not given a second cancel event.
                if (!SyncReconciliation.ShouldRecordRemoteCancel(order, localEvents))
                {
                    continue;
                }

                // Each added event gets a fresh GUID and the current UTC time, and carries this
                // device's id with the store and register ids as strings.
                var localEvent = SyncReconciliation.BuildRemoteCancelEvent(
                    order, deviceId, storeId.ToString(), cashRegisterId.ToString(),
                    Guid.NewGuid().ToString(), DateTime.UtcNow);
                await eventRepository.AddEventAsync(localEvent);
            }
        }
        catch (Exception)
        {
            // Fail-safe: reconciliation is a backstop, not a sync prerequisite.
        }
    }

    /// <summary>
    /// A field-for-field copy of the stored event into the wire shape. The payload text is passed
    /// exactly as stored.
    /// </summary>
    private static SyncEventDto MapToSyncEventDto(LocalEvent localEvent)
    {
        return new SyncEventDto
        {
            EventId = localEvent.EventId,
            AggregateId = localEvent.AggregateId,
            AggregateType = localEvent.AggregateType,
            EventType = localEvent.EventType,
            Payload = localEvent.Payload,
            OccurredAt = localEvent.OccurredAt,
            DeviceId = localEvent.DeviceId,
            StoreId = localEvent.StoreId,
            CashRegisterId = localEvent.CashRegisterId,
            DeviceInstallId = localEvent.DeviceInstallId,
            DeviceSequence = localEvent.DeviceSequence,
            LeaderPin = localEvent.LeaderPin
        };
    }

    /// <summary>
    /// Builds the cache row from the update DTO, reading the variation and addon flags, the store
    /// id and the image from the embedded FullProductData JSON. When that JSON is absent or fails
    /// to deserialize, the flags stay false, StoreId stays empty and no image path is set.
    /// </summary>
    private async Task<LocalProduct> MapToLocalProductAsync(ProductUpdateDto dto, CancellationToken cancellationToken)
    {
        var hasVariations = false;
        var hasAddons = false;
        var storeId = string.Empty;
        string? cachedImagePath = null;

        if (!string.IsNullOrWhiteSpace(dto.FullProductData))
        {
            try
            {
                // Uses the shared case-insensitive options, so property casing in the embedded
                // JSON does not matter.
                var productDetail = System.Text.Json.JsonSerializer.Deserialize<ProductDetailDto>(dto.FullProductData, JsonOptions);
                if (productDetail != null)
                {
                    hasVariations = productDetail.RecipeVariations.Any();
                    hasAddons = productDetail.ProductAddons.Any();
                    // An empty store id in the payload leaves StoreId as an empty string rather
                    // than the all-zero GUID text.
                    if (productDetail.StoreId != Guid.Empty)
                    {
                        storeId = productDetail.StoreId.ToString();
                    }

                    // When images are disabled no path is recorded and no download or delete
                    // happens, so files already on disk are left in place.
                    if (_sessionService.ImagePreferences.DisableImages)
                    {
                        // Image loading is disabled: the catalog shows no picture.
                        cachedImagePath = null;
                    }
                    else if (!string.IsNullOrWhiteSpace(productDetail.ImagePath))
                    {
                        // Looked up first so it can be reused when the source is unchanged, or
                        // kept as a fallback when a new download fails.
                        var existingCachedPath = _imageCacheService.GetCachedImagePath(dto.ProductId);

                        // Reuse the cached image when it matches the source;
                        // otherwise download it now.
                        if (existingCachedPath != null &&
                            _imageCacheService.IsCachedForSource(dto.ProductId, productDetail.ImagePath))
                        {
                            cachedImagePath = existingCachedPath;
                        }
                        else
                        {
                            cachedImagePath = await _imageCacheService.DownloadAndCacheImageAsync(dto.ProductId, productDetail.ImagePath, cancellationToken);

                            // A failed refresh keeps the previously cached
                            // image rather than dropping to no image.
                            if (cachedImagePath == null && existingCachedPath != null)
                            {
                                cachedImagePath = existingCachedPath;
                            }
                        }
                    }
                    else
                    {
                        // The product no longer has an image: drop the stale cached file.
                        await _imageCacheService.DeleteCachedImageAsync(dto.ProductId);
                    }
                }
            }
            catch
            {
                // Ignore malformed product payload fallback.
            }
        }

        // The raw payload is stored as received, whether or not it parsed, together with the
        // fields copied directly from the DTO.
        return new LocalProduct
        {
            ProductId = dto.ProductId.ToString(),
            Name = dto.Name,
            Sku = dto.Sku,
            BasePrice = dto.BasePrice,
            Currency = dto.Currency,
            ProductType = dto.ProductType,
            IsActive = dto.IsActive,
            CategoryId = dto.CategoryId?.ToString(),
            StoreId = storeId,
            HasVariations = hasVariations,
            HasAddons = hasAddons,
            ImageCachePath = cachedImagePath,
            ProductDataJson = dto.FullProductData,
            UpdatedAt = dto.UpdatedAt
        };
    }

    /// <summary>
    /// Mirrors the product image logic for categories. Unlike the product mapper it has no catch,
    /// so an exception from the image cache propagates out of the parallel loop and ends the fetch
    /// in its general catch.
    /// </summary>
    private async Task<LocalCategory> MapToLocalCategoryAsync(CategoryUpdateDto dto, CancellationToken cancellationToken)
    {
        string? cachedImagePath = null;

        if (_sessionService.ImagePreferences.DisableImages)
        {
            cachedImagePath = null;
        }
        else if (!string.IsNullOrWhiteSpace(dto.ImagePath))
        {
            var existingCachedPath = _imageCacheService.GetCachedCategoryImagePath(dto.CategoryId);

            if (existingCachedPath != null &&
                _imageCacheService.IsCategoryCachedForSource(dto.CategoryId, dto.ImagePath))
            {
                cachedImagePath = existingCachedPath;
            }
            else
            {
                cachedImagePath = await _imageCacheService.DownloadAndCacheCategoryImageAsync(dto.CategoryId, dto.ImagePath, cancellationToken);

                if (cachedImagePath == null && existingCachedPath != null)
                {
                    cachedImagePath = existingCachedPath;
                }
            }
        }
        else
        {
            // The category no longer has an image source, so its cached file is removed.
            await _imageCacheService.DeleteCachedCategoryImageAsync(dto.CategoryId);
        }

        return new LocalCategory
        {
            CategoryId = dto.CategoryId.ToString(),
            Name = dto.Name,
            IsActive = dto.IsActive,
            StoreId = dto.StoreId.ToString(),
            UpdatedAt = dto.UpdatedAt,
            ImageCachePath = cachedImagePath,
            SortOrder = dto.SortOrder
        };
    }

    /// <summary>
    /// The credential hash is stored only when offline login is enabled. The version and update
    /// time are copied whenever a credential object is present, even when the hash is withheld.
    /// </summary>
    private static LocalUser MapToLocalUser(UserUpdateDto dto)
    {
        return new LocalUser
        {
            UserId = dto.UserId.ToString(),
            FirstName = dto.FirstName,
            LastName = dto.LastName,
            Email = dto.Email,
            Role = dto.Role,
            UpdatedAt = dto.UpdatedAt,
            OfflineLoginEnabled = dto.OfflineLoginEnabled,
            OfflineCredentialHash = dto.OfflineLoginEnabled ? dto.OfflineCredential?.Hash : null,
            OfflineCredentialVersion = dto.OfflineCredential?.Version,
            OfflinePasswordUpdatedAt = dto.OfflineCredential?.UpdatedAt
        };
    }

    /// <summary>
    /// A direct copy of the store record, including the fiscal address, the emission settings and
    /// the leader PIN hash and salt.
    /// </summary>
    private static LocalStore MapToLocalStore(StoreUpdateDto dto)
    {
        return new LocalStore
        {
            StoreId = dto.StoreId.ToString(),
            Name = dto.Name,
            Cnpj = dto.Cnpj,
            LegalName = dto.LegalName,
            IE = dto.IE,
            FiscalStreet = dto.FiscalStreet,
            FiscalNumber = dto.FiscalNumber,
            FiscalNeighborhood = dto.FiscalNeighborhood,
            FiscalCity = dto.FiscalCity,
            FiscalUF = dto.FiscalUF,
            FiscalZipCode = dto.FiscalZipCode,
            IsActive = dto.IsActive,
            UpdatedAt = dto.UpdatedAt,
            FiscalEmissionMode = dto.FiscalEmissionMode,
            IsFiscalActive = dto.IsFiscalActive,
            LeaderPinHash = dto.LeaderPinHash,
            LeaderPinSalt = dto.LeaderPinSalt
        };
    }

    /// <summary>
    /// GUID ids become strings to match the local schema. All other fields are copied as they are.
    /// </summary>
    private static LocalFiscalDocument MapToLocalFiscalDocument(FiscalDocumentUpdateDto dto)
    {
        return new LocalFiscalDocument
        {
            OrderId = dto.OrderId.ToString(),
            FiscalDocumentId = dto.FiscalDocumentId.ToString(),
            Status = dto.Status,
            EmissionType = dto.EmissionType,
            Number = dto.Number,
            Series = dto.Series,
            AccessKey = dto.AccessKey,
            ProtocolNumber = dto.ProtocolNumber,
            QrCodeContent = dto.QrCodeContent,
            ConsultationUrl = dto.ConsultationUrl,
            AuthorizedAt = dto.AuthorizedAt,
            CancelledAt = dto.CancelledAt,
            LastErrorCode = dto.LastErrorCode,
            LastErrorMessage = dto.LastErrorMessage,
            UpdatedAt = dto.UpdatedAt
        };
    }

    /// <summary>
    /// A null terminal id stays null. The exchange later keys these rows by the store id, through
    /// ReconcileStoreAsync.
    /// </summary>
    private static LocalPaymentMethod MapToLocalPaymentMethod(PaymentMethodUpdateDto dto)
    {
        return new LocalPaymentMethod
        {
            PaymentMethodId = dto.PaymentMethodId.ToString(),
            StoreId = dto.StoreId.ToString(),
            PosTerminalId = dto.PosTerminalId?.ToString(),
            Type = dto.Type,
            DisplayName = dto.DisplayName,
            Brand = dto.Brand,
            Acquirer = dto.Acquirer,
            Fee = dto.Fee,
            ReceiveDays = dto.ReceiveDays,
            IsSystem = dto.IsSystem,
            IsActive = dto.IsActive,
            UpdatedAt = dto.UpdatedAt
        };
    }

    /// <summary>
    /// Busca TODOS os dados do backend (sync completo) e salva no SQLite
    /// Usado para preencher o banco local na primeira vez ou quando necessário
    /// </summary>
    public async Task<SyncResult> HardSyncAsync(
        Guid storeId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Starts as a failure and is flipped only after the full fetch has succeeded.
        var result = new SyncResult { Success = false };

        try
        {
            // Clearing happens before the fetch, so if the download fails the product cache and
            // the image folder stay empty until a later sync succeeds.
            using var scope = _scopeFactory.CreateScope();
            var cacheRepository = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.PreparingSession,
                StepIndex = 1,
                StepName = "Limpando cache local",
                Percentage = 0
            });

            // Limpa o cache completo do SQLite
            await cacheRepository.ClearAllCacheAsync();
            // Stale cached images from previous products would otherwise
            // linger on disk after their rows are gone.
            await _imageCacheService.ClearAllCachedImagesAsync();

            // since: null forces a full download. No active register is passed, so the snapshot
            // handler clears its observed cash-register state and no register messages are sent.
            var updated = await FetchReferenceDataFromBackendAsync(storeId, since: null, progress: progress, cancellationToken: cancellationToken);
            result.ReferenceDataUpdated = updated;
            // The boolean return cannot tell "no data" from "failure", so the flag set by the
            // fetch decides. Throwing routes the failure into the catch below.
            if (_lastFetchFailed)
            {
                throw new InvalidOperationException("Não foi possível baixar os dados do servidor.");
            }
            result.Success = true;
            // A hard sync pushes no events, so the count is always zero.
            result.EventsSynced = 0;

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.Completed,
                StepIndex = 5,
                StepName = "Sincronização concluída",
                Percentage = 100
            });

            return result;
        }
        catch (Exception ex)
        {
            // The "Hard sync failed:" prefix goes only into ErrorMessage. The progress report
            // carries the raw exception message.
            result.ErrorMessage = $"Hard sync failed: {ex.Message}";

            progress?.Report(new SyncProgress
            {
                Phase = SyncPhase.Failed,
                StepIndex = 0,
                StepName = "Falha na sincronização",
                ErrorMessage = ex.Message,
                Percentage = 0
            });

            return result;
        }
    }

    /// <summary>
    /// Sends a compatibility message built from the response, but only when its text differs from
    /// the last one sent.
    /// </summary>
    private void PublishClientCompatibility(ClientCompatibilityDto? compatibility)
    {
        var notice = OutdatedTerminalNotice.Build(compatibility);

        // Example: notices A, A, B produce two messages, A then B. The first call sends even when
        // the notice is null.
        if (_compatibilityNoticePublished && notice == _lastCompatibilityNotice)
        {
            return;
        }

        _compatibilityNoticePublished = true;
        _lastCompatibilityNotice = notice;

        try
        {
            // Any exception thrown while delivering the message to a recipient is caught, so the
            // sync goes on.
            _messenger.Send(new ClientCompatibilityMessage(notice));
        }
        catch (Exception)
        {
            // Sync cycles must continue even if a recipient of the notice fails.
        }
    }

    /// <summary>
    /// Turns the backend's snapshot of the requested cash register into at most one message per
    /// state change: closed remotely, or this terminal detached from it. The two observed-id fields
    /// hold the last register reported in each state.
    /// </summary>
    private void HandleActiveCashRegisterSnapshot(
        Guid? requestedActiveCashRegisterId,
        ActiveCashRegisterDto? snapshot)
    {
        // With no register requested, or no snapshot returned, both observed states are reset, so
        // a later close or detach is reported again.
        if (!requestedActiveCashRegisterId.HasValue || snapshot == null)
        {
            _lastObservedClosedCashRegisterId = null;
            _lastObservedDetachedCashRegisterId = null;
            return;
        }

        // A snapshot for a different register is ignored, and the observed state is reset.
        if (snapshot.Id != requestedActiveCashRegisterId.Value)
        {
            _lastObservedClosedCashRegisterId = null;
            _lastObservedDetachedCashRegisterId = null;
            return;
        }

        // Status is compared without regard to letter case, so "closed" and "CLOSED" both match.
        if (string.Equals(snapshot.Status, "Closed", StringComparison.OrdinalIgnoreCase))
        {
            _lastObservedDetachedCashRegisterId = null;

            // Example: two syncs in a row that both see register X closed send one message. An
            // open snapshot in between clears the field, so a later close sends again.
            if (_lastObservedClosedCashRegisterId == snapshot.Id)
            {
                return;
            }

            _lastObservedClosedCashRegisterId = snapshot.Id;

            try
            {
                _messenger.Send(new CashRegisterClosedRemotelyMessage(
                    snapshot.Id,
                    snapshot.ClosedAt,
                    snapshot.ClosedByUserId,
                    snapshot.IsAdminOverride));
            }
            catch (Exception)
            {
                // The current sync cycle must complete even if a recipient fails.
            }

            return;
        }

        // Any status other than Closed clears the closed marker before the detach checks.
        _lastObservedClosedCashRegisterId = null;

        // A session without a terminal id cannot be detached from a register, so the detach state
        // is cleared.
        var terminalId = _sessionService.PosTerminalId;
        if (!terminalId.HasValue)
        {
            _lastObservedDetachedCashRegisterId = null;
            return;
        }

        // The terminal is still listed on the register, so it is attached and the detach state is
        // cleared.
        if (snapshot.ActiveTerminalIds.Contains(terminalId.Value))
        {
            _lastObservedDetachedCashRegisterId = null;
            return;
        }

        // This register's detachment was already reported, so no second message is sent.
        if (_lastObservedDetachedCashRegisterId == snapshot.Id)
        {
            return;
        }

        _lastObservedDetachedCashRegisterId = snapshot.Id;

        try
        {
            _messenger.Send(new TerminalDetachedRemotelyMessage(snapshot.Id, terminalId.Value));
        }
        catch (Exception)
        {
            // The current sync cycle must complete even if a recipient fails.
        }
    }

    /// <summary>
    /// Whether a failed exchange attempt should simply be retried on the next
    /// sync cycle (network/server hiccups, throttling, timeouts) rather than
    /// rejecting the local session.
    /// </summary>
    internal static bool IsTransientExchangeFailure(int statusCode)
        => statusCode is >= 500 or 429 or 408;

    /// <summary>
    /// Exchanges a valid local (offline) session for a real backend token.
    /// Upgraded: the app runs online like any normal session. Deferred: nothing
    /// was determined; retry next cycle. Rejected: the backend explicitly refused
    /// the session and a forced logout has been requested.
    /// </summary>
    private async Task<ExchangeOutcome> TryExchangeLocalSessionAsync(CancellationToken cancellationToken)
    {
        // Missing session, user or store ids mean there is nothing to exchange, and FullSyncAsync
        // goes on as usual.
        if (!_sessionService.LocalSessionId.HasValue
            || !_sessionService.UserId.HasValue
            || !_sessionService.StoreId.HasValue)
        {
            return ExchangeOutcome.NotNeeded;
        }

        // Local users store their ids as text, so the GUID is formatted before it is used in the
        // query.
        var userIdText = _sessionService.UserId.Value.ToString();

        LocalSession? localSession;
        string? credentialHash;

        // A short-lived context reads both rows without tracking and is disposed before the
        // network call.
        await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken))
        {
            localSession = await db.LocalSessions
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == _sessionService.LocalSessionId.Value, cancellationToken);

            credentialHash = await db.LocalUsers
                .AsNoTracking()
                .Where(u => u.UserId == userIdText)
                .Select(u => u.OfflineCredentialHash)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // No stored row for the session id also counts as NotNeeded, so the sync continues as if
        // no offline session existed.
        if (localSession == null)
        {
            return ExchangeOutcome.NotNeeded;
        }

        if (string.IsNullOrWhiteSpace(credentialHash))
        {
            // No cached credential to build the proof from; a later cycle can
            // retry once the offline-credential cache is populated.
            return ExchangeOutcome.Deferred;
        }

        // The stored IssuedAt is relabeled as UTC, so the request field and the proof encode the
        // same instant.
        var issuedAtUtc = DateTime.SpecifyKind(localSession.IssuedAt, DateTimeKind.Utc);

        // The request carries every value the proof covers, so the backend can recompute the HMAC
        // from its own copy of the credential hash.
        var request = new ExchangeLocalSessionRequest(
            LocalSessionId: localSession.Id,
            UserId: _sessionService.UserId.Value,
            StoreId: _sessionService.StoreId.Value,
            IssuedAt: issuedAtUtc,
            OfflineCredentialVersion: localSession.OfflineCredentialVersion,
            CredentialProof: BuildCredentialProof(
                credentialHash,
                localSessionId: localSession.Id,
                userId: _sessionService.UserId.Value,
                storeId: _sessionService.StoreId.Value,
                issuedAtUtc: issuedAtUtc,
                offlineCredentialVersion: localSession.OfflineCredentialVersion));

        HttpResponseMessage response;
        try
        {
            response = await _apiClient.PostRawAsync("/auth/exchange-local-session", request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // A network failure leaves the session unresolved, so the next cycle tries again.
            return ExchangeOutcome.Deferred;
        }
        catch (TaskCanceledException)
        {
            // Timeouts and cancellations surface as TaskCanceledException and are deferred in the
            // same way.
            return ExchangeOutcome.Deferred;
        }

        if (response.IsSuccessStatusCode)
        {
            // The token response is parsed case-insensitively. The cancellation token applies to
            // reading the body too.
            var authResponse = await response.Content.ReadFromJsonAsync<AuthenticationResponse>(
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

            // A success status with an unreadable body is not treated as a rejection; the exchange
            // is tried again later.
            if (authResponse == null)
            {
                return ExchangeOutcome.Deferred;
            }

            // Expiry is computed from the local clock: an ExpiresIn of 3600 means one hour from
            // now.
            var expiresAtUtc = DateTime.UtcNow.AddSeconds(authResponse.ExpiresIn);
            _tokenStorage.SaveTokens(authResponse.AccessToken, authResponse.RefreshToken, expiresAtUtc);
            // Set here so that the push and fetch that FullSyncAsync runs next already carry the
            // new token.
            _apiClient.SetAuthToken(authResponse.AccessToken);

            _sessionService.IsOffline = false;
            // Clearing the local session id makes later cycles return NotNeeded.
            _sessionService.LocalSessionId = null;

            // A second context is used because the first was read-only and is already disposed.
            // This one tracks the row so that SaveChangesAsync persists the flags.
            await using var updateDb = await _dbFactory.CreateDbContextAsync(cancellationToken);

            var localSessionEntity = await updateDb.LocalSessions
                .FirstOrDefaultAsync(s => s.Id == localSession.Id, cancellationToken);
            // If the row has vanished, the exchange still counts as Upgraded, because the tokens
            // are already in use.
            if (localSessionEntity != null)
            {
                localSessionEntity.Exchanged = true;
                localSessionEntity.IsOffline = false;
                await updateDb.SaveChangesAsync(cancellationToken);
            }

            return ExchangeOutcome.Upgraded;
        }

        if (IsTransientExchangeFailure((int)response.StatusCode))
        {
            // A server-side 5xx, throttling or timeout is not a credential
            // decision; a later sync can still recover the offline session.
            return ExchangeOutcome.Deferred;
        }

        // Any other non-success status, such as 400, 401 or 403, is a rejection. The reason is
        // read from the body and sent in a ForceLogoutMessage.
        var rejectionReason = await ReadRejectionReasonAsync(response);
        _messenger.Send(new ForceLogoutMessage(rejectionReason));
        return ExchangeOutcome.Rejected;
    }

    /// <summary>
    /// Lowercase hex HMAC-SHA256 proof of the offline credential over
    /// "{localSessionId:D}|{userId:D}|{storeId:D}|{issuedAtUnixSeconds}|{version}"
    /// keyed with the UTF-8 bytes of the credential hash.
    /// </summary>
    private static string BuildCredentialProof(
        string credentialHash,
        Guid localSessionId,
        Guid userId,
        Guid storeId,
        DateTime issuedAtUtc,
        int offlineCredentialVersion)
    {
        // Whole Unix seconds: an IssuedAt 100 seconds after the epoch gives 100. ToUniversalTime
        // does nothing here because the caller already marked the value as UTC.
        var issuedAtUnixSeconds = new DateTimeOffset(issuedAtUtc.ToUniversalTime()).ToUnixTimeSeconds();

        // The invariant culture keeps numbers free of local formatting, so the message is
        // byte-identical on every terminal.
        var message = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}|{1}|{2}|{3}|{4}",
            localSessionId.ToString("D"),
            userId.ToString("D"),
            storeId.ToString("D"),
            issuedAtUnixSeconds,
            offlineCredentialVersion);

        // The key is the UTF-8 bytes of the stored hash text itself, not a decoded form of it.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(credentialHash));
        // Convert.ToHexString returns uppercase hex, so the result is lowered to the lowercase
        // form the proof uses.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }

    /// <summary>The body of a failed response, best-effort and length-bounded, for the event log.</summary>
    private static async Task<string> ReadResponseBodySafelyAsync(HttpResponseMessage response)
    {
        try
        {
            // Read once as text. An empty or blank body returns an empty string, so the caller
            // omits the body line.
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            // Re-serialize JSON bodies indented so the error log stays readable.
            try
            {
                // A body that parses as JSON is rewritten indented. The truncation below applies
                // to this rewritten text.
                using var document = System.Text.Json.JsonDocument.Parse(body);
                body = System.Text.Json.JsonSerializer.Serialize(document.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            catch (System.Text.Json.JsonException)
            {
                // Non-JSON bodies are kept verbatim.
            }

            // Example: a 5000-character body keeps its first 4000 characters, followed by a
            // truncation marker.
            return body.Length > 4000 ? body[..4000] + "\n…(truncado)" : body;
        }
        catch (Exception ex)
        {
            // This method never throws. A read failure becomes a bracketed note in the error text.
            return $"(falha ao ler corpo da resposta: {ex.Message})";
        }
    }

    /// <summary>
    /// Looks for the rejection reason in the body: the "title" string first, then "detail",
    /// otherwise a default message. An empty body, a non-JSON body or any read error also yields
    /// the default.
    /// </summary>
    private static async Task<string> ReadRejectionReasonAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return "Sessão offline rejeitada pelo servidor.";
            }

            using var document = System.Text.Json.JsonDocument.Parse(body);

            // Only string values count. A title that is a number or an object falls through to the
            // detail check.
            if (document.RootElement.TryGetProperty("title", out var titleElement)
                && titleElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return titleElement.GetString() ?? "Sessão offline rejeitada pelo servidor.";
            }

            if (document.RootElement.TryGetProperty("detail", out var detailElement)
                && detailElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return detailElement.GetString() ?? "Sessão offline rejeitada pelo servidor.";
            }

            return "Sessão offline rejeitada pelo servidor.";
        }
        catch
        {
            return "Sessão offline rejeitada pelo servidor.";
        }
    }

    /// <summary>Obtém o timestamp da última sincronização bem-sucedida</summary>
    private async Task<DateTime?> GetLastSyncTimestampAsync(Guid storeId)
    {
        using var scope = _scopeFactory.CreateScope();
        var cacheRepository = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
        
        // Each store has its own checkpoint key. The key format must match the one in
        // UpdateLastSyncTimestampAsync, or incremental syncs would always start from scratch.
        var checkpoint = await cacheRepository.GetSyncCheckpointAsync($"LastBackendSync_{storeId}");
        return checkpoint?.LastSyncTimestamp;
    }

    /// <summary>Atualiza o timestamp da última sincronização</summary>
    private async Task UpdateLastSyncTimestampAsync(DateTime timestamp, Guid storeId)
    {
        using var scope = _scopeFactory.CreateScope();
        var cacheRepository = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
        
        // Stores the server's timestamp rather than the local clock, tagged with this device's id,
        // under the same per-store key that GetLastSyncTimestampAsync reads.
        var checkpoint = new SyncCheckpoint
        {
            Key = $"LastBackendSync_{storeId}",
            LastSyncTimestamp = timestamp,
            DeviceId = _eventPublisher.GetDeviceId()
        };

        await cacheRepository.UpsertSyncCheckpointAsync(checkpoint);
    }

    // Last-known state of the active cash register for this terminal, per
    // published snapshot. These are refreshed only on status transitions, so
    // repeated syncs with the same status do not emit a duplicate message.
    private Guid? _lastObservedClosedCashRegisterId;
    private Guid? _lastObservedDetachedCashRegisterId;

    private const int MaxRetryCount = 5;

    /// <summary>
    /// Result of an exchange attempt. NotNeeded: there is no offline session to exchange. Upgraded:
    /// server tokens are now in use. Deferred: retry on a later cycle. Rejected: a forced logout
    /// has been requested. FullSyncAsync stops only on Deferred or Rejected.
    /// </summary>
    private enum ExchangeOutcome
    {
        NotNeeded,
        Upgraded,
        Deferred,
        Rejected
    }

    /// <summary>
    /// Shared case-insensitive options, used to read each product's embedded FullProductData JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
}
