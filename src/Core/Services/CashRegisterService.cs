/*
 * Wraps the store's cash-register endpoints for a point-of-sale client and chooses between a
 * server call and a locally built result, based on the session's offline flag and on network
 * failures. Opening and closing fall back to locally built responses when offline or when the
 * request throws HttpRequestException or TaskCanceledException, while other exceptions yield null
 * or an operator-facing message. Reads of reports, sync state and open registers return null or an
 * empty list instead of throwing. Attach and detach publish CashRegister events through the
 * optional publisher, and detach queues its event when the server can't be reached.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

public class CashRegisterService : ICashRegisterService
{
    private readonly ApiClient _apiClient;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Optional; when it is null, attach skips publishing and an offline detach reports Failed
    /// because nothing can carry the event.
    /// </summary>
    private readonly IEventPublisher? _eventPublisher;
    /// <summary>
    /// Shared case-insensitive options, used only to deserialize the close response body, so
    /// camelCase JSON maps onto the record's PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public CashRegisterService(ApiClient apiClient, ISessionService sessionService, IEventPublisher? eventPublisher = null)
    {
        _apiClient = apiClient;
        _sessionService = sessionService;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// Offline, or on a transport failure or cancellation, a locally generated register is returned
    /// so the operator can keep working; any other exception returns null, meaning no register
    /// exists.
    /// </summary>
    public async Task<CashRegisterResponse?> OpenCashRegisterAsync(Guid storeId, Guid posTerminalId, decimal initialCashAmount)
    {
        if (_sessionService.IsOffline)
        {
            return BuildLocalOpenResponse(storeId, posTerminalId, initialCashAmount);
        }

        try
        {
            var request = new OpenCashRegisterRequest(posTerminalId, initialCashAmount);
            return await _apiClient.PostAsync<OpenCashRegisterRequest, CashRegisterResponse>(
                $"/{storeId}/cash-registers/open", request);
        }
        catch (HttpRequestException)
        {
            // The local register gets a fresh id unknown to the server;
            // ValidateLocalCashRegisterAsync can later check whether an id is among the server's
            // open registers.
            return BuildLocalOpenResponse(storeId, posTerminalId, initialCashAmount);
        }
        catch (TaskCanceledException)
        {
            return BuildLocalOpenResponse(storeId, posTerminalId, initialCashAmount);
        }
        catch
        {
            // Erros de API no open devem retornar null - o caixa nao foi criado
            return null;
        }
    }

    /// <summary>
    /// Fechamento de caixa. Sucesso: (resposta, null). Falha de negócio devolve a frase para
    /// o operador (sem PIN na loja, PIN errado...). Offline: queda de rede gera fechamento
    /// local para a fila de sync.
    /// </summary>
    public async Task<(CloseCashRegisterResponse? Response, string? Error)> CloseCashRegisterAsync(
        Guid storeId,
        Guid cashRegisterId,
        List<PaymentMethodCount> paymentCounts,
        Guid? posTerminalId = null,
        CloseCashRegisterOptions? options = null)
    {
        // The offline check comes first, so no request is attempted and the caller gets a local
        // close with no error.
        if (_sessionService.IsOffline)
        {
            // Sem rede: fechamento local; a fila faz o envio quando voltar
            return (BuildLocalCloseResponse(cashRegisterId, paymentCounts), null);
        }

        try
        {
            // With options null, CloseId, LeaderPin and ClosingFloat are all sent as null
            // alongside the counts.
            var request = new CloseCashRegisterRequest(
                paymentCounts,
                posTerminalId,
                options?.CloseId,
                options?.LeaderPin,
                options?.ClosingFloat);

            // The raw call is used so that a non-success body can be read and translated; the
            // response is disposed when the try block ends.
            using var response = await _apiClient.PostRawAsync(
                $"/{storeId}/cash-registers/{cashRegisterId}/close", request);
            var body = await response.Content.ReadAsStringAsync();

            // Example: a 403 with errorCodes ["CashRegister.InvalidLeaderPin"] returns (null, the
            // PIN message), and no local close is built.
            if (!response.IsSuccessStatusCode)
            {
                // Falha de negócio: o caixa continua aberto; a frase é a ajuda do operador
                return (null, DescribeCloseFailure(body, response.StatusCode));
            }

            // A success body of "null" deserializes to null and gives the generic message; an
            // empty or malformed body throws JsonException, which the last catch turns into the
            // same message.
            var result = JsonSerializer.Deserialize<CloseCashRegisterResponse>(body, JsonOptions);
            return result is null
                ? (null, UnknownCloseFailure)
                : (result, null);
        }
        catch (HttpRequestException)
        {
            // Servidor inacessível: o fechamento entra na fila local
            return (BuildLocalCloseResponse(cashRegisterId, paymentCounts), null);
        }
        catch (TaskCanceledException)
        {
            // Cancellation, including a timed-out request, is handled the same as an unreachable
            // server.
            return (BuildLocalCloseResponse(cashRegisterId, paymentCounts), null);
        }
        catch
        {
            // Unexpected errors give the generic message and no local close, so the register is
            // reported as still open.
            return (null, UnknownCloseFailure);
        }
    }

    /// <summary>
    /// Shared by the null-deserialization case and the catch-all case of the close.
    /// </summary>
    private const string UnknownCloseFailure = "Não foi possível fechar o caixa. Tente de novo.";

    /// <summary>
    /// Traduz a resposta de erro do close em uma frase para o operador.
    /// </summary>
    internal static string DescribeCloseFailure(string rawBody, HttpStatusCode statusCode)
    {
        // Only the first string entry of errorCodes is used; it is null when the body isn't a JSON
        // object carrying that array.
        var code = ReadFirstErrorCode(rawBody);

        // Known codes win over the status code; if none matches, the status decides. Examples: a
        // 403 with an unrecognized code gives the Forbidden text, and a 409 with an empty body
        // gives the text ending in "(409)".
        return code switch
        {
            "CashRegister.OnlyOwnerCanClose" =>
                "Só quem abriu o caixa fecha sem PIN. Use \"Fechar com PIN\" e informe o PIN do líder da loja.",
            "CashRegister.InvalidLeaderPin" =>
                "O PIN do líder não confere. Confira o PIN definido para a loja no WebAdmin.",
            "CashRegister.CashRegisterAlreadyClosed" => "Este caixa já foi fechado.",
            "CashRegister.CashRegisterNotFound" => "Caixa não encontrado no servidor.",
            "CashRegister.HasOpenTableTabs" =>
                "Há mesa com conta aberta neste caixa. Cobre ou cancele a conta antes de fechar.",
            _ => statusCode switch
            {
                HttpStatusCode.Unauthorized => "Sessão expirada. Faça login novamente.",
                HttpStatusCode.Forbidden =>
                    "O servidor recusou o fechamento: só quem abriu o caixa fecha sem PIN, e o PIN do líder informado não confere.",
                _ => $"O servidor recusou o fechamento do caixa ({(int)statusCode}).",
            },
        };
    }

    /// <summary>
    /// Skips non-string entries, so [42, "CashRegister.CashRegisterNotFound"] returns the second
    /// one. TryGetProperty matches case-sensitively, so a property named "ErrorCodes" is not found.
    /// An empty body makes Parse throw JsonException, which ends in null.
    /// </summary>
    private static string? ReadFirstErrorCode(string rawBody)
    {
        try
        {
            using var document = JsonDocument.Parse(rawBody);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("errorCodes", out var codes)
                && codes.ValueKind == JsonValueKind.Array)
            {
                foreach (var code in codes.EnumerateArray())
                {
                    if (code.ValueKind == JsonValueKind.String)
                    {
                        return code.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
            // corpo vazio ou fora de formato
        }

        return null;
    }

    public async Task<CashRegisterResponse?> GetOpenCashRegisterByTerminalAsync(Guid storeId, Guid posTerminalId)
    {
        return null;
    }

    /// <summary>
    /// Offline returns null without a request, and any exception also gives null, so the caller
    /// can't tell a failure from a missing report.
    /// </summary>
    public async Task<CloseCashRegisterResponse?> GetCashRegisterReportAsync(Guid storeId, Guid cashRegisterId)
    {
        if (_sessionService.IsOffline)
        {
            return null;
        }

        try
        {
            return await _apiClient.GetAsync<CloseCashRegisterResponse>(
                $"/{storeId}/cash-registers/{cashRegisterId}/report");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Consulta o estado de sincronização do caixa.
    /// Retorna null em erro ou offline.
    /// </summary>
    public async Task<CashRegisterSyncStateResponse?> GetCashRegisterSyncStateAsync(Guid storeId, Guid cashRegisterId)
    {
        if (_sessionService.IsOffline)
        {
            return null;
        }

        try
        {
            return await _apiClient.GetAsync<CashRegisterSyncStateResponse>(
                $"/{storeId}/cash-registers/{cashRegisterId}/state");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offline gives an empty list while a failed request gives null, which lets callers tell
    /// "nothing known offline" apart from "request failed".
    /// </summary>
    public async Task<List<OpenCashRegisterSummaryResponse>?> GetOpenCashRegistersByStoreAsync(Guid storeId)
    {
        if (_sessionService.IsOffline)
        {
            return new List<OpenCashRegisterSummaryResponse>();
        }

        try
        {
            return await _apiClient.GetAsync<List<OpenCashRegisterSummaryResponse>>(
                $"/{storeId}/cash-registers/open");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches the whole store list in one request and filters it by id; null means offline, failed
    /// or not open.
    /// </summary>
    public async Task<OpenCashRegisterSummaryResponse?> GetOpenCashRegisterSummaryAsync(Guid storeId, Guid cashRegisterId)
    {
        if (_sessionService.IsOffline)
        {
            return null;
        }

        try
        {
            var registers = await GetOpenCashRegistersByStoreAsync(storeId);
            return registers?.FirstOrDefault(cr => cr.Id == cashRegisterId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Works online only: unlike detach, an attach is never queued offline.
    /// </summary>
    public async Task<AttachedTerminalResponse?> AttachTerminalAsync(Guid storeId, Guid cashRegisterId, Guid posTerminalId)
    {
        if (_sessionService.IsOffline)
        {
            return null;
        }

        try
        {
            var request = new AttachTerminalRequest(posTerminalId);
            var attached = await _apiClient.PostAsync<AttachTerminalRequest, AttachedTerminalResponse>(
                $"/{storeId}/cash-registers/{cashRegisterId}/attach", request);

            // Publicar evento de attach se foi bem-sucedido e há um publisher disponível
            if (attached is not null && _eventPublisher is not null)
            {
                // A missing session user becomes the Guid.Empty string, and AttachedAt comes from
                // the server response rather than the local clock.
                var payload = new TerminalAttachedEventPayload
                {
                    CashRegisterId = cashRegisterId.ToString(),
                    PosTerminalId = posTerminalId.ToString(),
                    AttachedByUserId = _sessionService.UserId?.ToString() ?? Guid.Empty.ToString(),
                    AttachedAt = attached.AttachedAt
                };

                await _eventPublisher.PublishAsync(
                    aggregateId: cashRegisterId.ToString(),
                    aggregateType: "CashRegister",
                    eventType: "TerminalAttached",
                    eventData: payload,
                    storeId: storeId.ToString(),
                    cashRegisterId: cashRegisterId.ToString());
            }

            return attached;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Detached when the server accepts; Failed on a non-success status, on an unexpected error, or
    /// offline with no publisher; Queued when the event is published locally after being offline or
    /// after a network failure.
    /// </summary>
    public async Task<DetachOutcome?> DetachTerminalAsync(Guid storeId, Guid cashRegisterId, Guid posTerminalId)
    {
        if (!_sessionService.IsOffline)
        {
            try
            {
                var request = new DetachTerminalRequest(posTerminalId);
                using var response = await _apiClient.PostRawAsync(
                    $"/{storeId}/cash-registers/{cashRegisterId}/detach", request);

                if (!response.IsSuccessStatusCode)
                {
                    // A refusal from the server is final here and is not queued.
                    return DetachOutcome.Failed;
                }

                // The event is also published after an online success; with no publisher this
                // publishes nothing and still returns Detached.
                await PublishDetachedAsync(storeId, cashRegisterId, posTerminalId);
                return DetachOutcome.Detached;
            }
            catch (HttpRequestException)
            {
                // Caiu a rede no meio: cai no enfileiramento local abaixo
            }
            catch (TaskCanceledException)
            {
                // Idem
            }
            catch
            {
                return DetachOutcome.Failed;
            }
        }

        // Offline: o desanexo vira evento na fila
        if (_eventPublisher is null)
        {
            return DetachOutcome.Failed;
        }

        // Reached when offline at entry or after a network exception in the try above.
        await PublishDetachedAsync(storeId, cashRegisterId, posTerminalId);
        return DetachOutcome.Queued;
    }

    /// <summary>
    /// Does nothing when there is no publisher. DetachedAt comes from the local UTC clock, since no
    /// server timestamp is available here.
    /// </summary>
    private async Task PublishDetachedAsync(Guid storeId, Guid cashRegisterId, Guid posTerminalId)
    {
        if (_eventPublisher is null)
        {
            return;
        }

        var payload = new TerminalDetachedEventPayload
        {
            CashRegisterId = cashRegisterId.ToString(),
            PosTerminalId = posTerminalId.ToString(),
            DetachedAt = DateTime.UtcNow
        };

        await _eventPublisher.PublishAsync(
            aggregateId: cashRegisterId.ToString(),
            aggregateType: "CashRegister",
            eventType: "TerminalDetached",
            eventData: payload,
            storeId: storeId.ToString(),
            cashRegisterId: cashRegisterId.ToString());
    }

    /// <summary>
    /// Offline, the local register is accepted as is. Online, the result is true only if the id is
    /// among the store's open registers, and a failed list request (null) gives false.
    /// </summary>
    public async Task<bool> ValidateLocalCashRegisterAsync(Guid storeId, Guid localCashRegisterId)
    {
        if (_sessionService.IsOffline)
        {
            return true;
        }

        try
        {
            // Valida se o caixa local ainda existe no servidor
            var registers = await GetOpenCashRegistersByStoreAsync(storeId);
            return registers?.Any(cr => cr.Id == localCashRegisterId) ?? false;
        }
        catch
        {
            return false;
        }
    }

    private CashRegisterResponse BuildLocalOpenResponse(Guid storeId, Guid posTerminalId, decimal initialCashAmount)
    {
        // Version 7 GUIDs are time-ordered, so local ids sort by creation time.
        var localCashRegisterId = Guid.CreateVersion7();
        // With no session user, the owner is Guid.Empty.
        var operatorUserId = _sessionService.UserId ?? Guid.Empty;

        return new CashRegisterResponse(
            Id: localCashRegisterId,
            StoreId: storeId,
            PosTerminalId: posTerminalId,
            OwnerId: operatorUserId,
            Status: "Open",
            OpenedAt: DateTime.UtcNow,
            ClosedAt: null,
            InitialCashAmount: initialCashAmount,
            InitialCashCurrency: "BRL");
    }

    private CloseCashRegisterResponse BuildLocalCloseResponse(Guid cashRegisterId, List<PaymentMethodCount> paymentCounts)
    {
        var operatorUserId = _sessionService.UserId ?? Guid.Empty;
        // A missing cashier name becomes an empty string.
        var operatorName = _sessionService.CashierName ?? string.Empty;

        // Offline there are no server totals, so expected amount and difference are 0 and the
        // counted amount is echoed; the close is flagged as offline.
        var paymentSummary = paymentCounts
            .Select(pc => new PaymentMethodClosingEntry(
                PaymentMethodType: pc.PaymentMethod,
                ExpectedAmount: 0m,
                ActualAmount: pc.ActualAmount,
                Difference: 0m,
                Currency: "BRL"))
            .ToList();

        // The opening time isn't known here, so OpenedAt and ClosedAt both take the current UTC
        // time from separate calls. Example: counts [Cash 150.00] give one entry with expected 0,
        // actual 150.00, difference 0 and currency BRL.
        return new CloseCashRegisterResponse(
            CashRegisterId: cashRegisterId,
            OwnerId: operatorUserId,
            OwnerName: operatorName,
            OpenedAt: DateTime.UtcNow,
            ClosedAt: DateTime.UtcNow,
            ClosingEntries: paymentSummary,
            IsOffline: true,
            Movements: null);
    }
}
