using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Contas de mesa no servidor: as abertas da loja, o aceite de um pedido pelo caixa, a cobrança
/// dos pedidos escolhidos numa venda e o cancelamento da conta. O carrinho é remontado pelo
/// catálogo local deste terminal.
/// </summary>
public class TableOrderingService : ITableOrderingService
{
    private readonly ApiClient _apiClient;
    private readonly IServiceScopeFactory _scopeFactory;

    public TableOrderingService(ApiClient apiClient, IServiceScopeFactory scopeFactory)
    {
        _apiClient = apiClient;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Null when the server could not be reached or refused, which the tabs screen shows as
    /// unavailable rather than as an empty list.
    /// </summary>
    public async Task<List<TableTabDto>> GetOpenTabsAsync(Guid storeId)
    {
        try
        {
            return (await _apiClient.GetAsync<List<TableTabDto>>($"/{storeId}/table-tabs/open"))!;
        }
        catch (Exception)
        {
            return null!;
        }
    }

    /// <summary>
    /// True only when the server took the claim; a refusal (another terminal, already billed) or
    /// no connection leaves the order to the next cycle.
    /// </summary>
    public async Task<bool> AcknowledgeAsync(Guid storeId, Guid orderId, Guid terminalId)
    {
        try
        {
            using var response = await _apiClient.PostRawAsync(
                $"/{storeId}/table-tabs/orders/{orderId}/acknowledge", new { terminalId });
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<(BillTableTabResultDto? Result, string? Error)> BillAsync(
        Guid storeId, Guid tabId, Guid saleOrderId, IReadOnlyList<Guid> orderIds)
        => ServerCalls.SendAsync<BillTableTabResultDto>(_apiClient,
            $"/{storeId}/table-tabs/{tabId}/bill", new { saleOrderId, orderIds });

    public Task<(TableTabDto? Tab, string? Error)> CancelAsync(Guid storeId, Guid tabId, string reason, string leaderPin)
        => ServerCalls.SendAsync<TableTabDto>(_apiClient,
            $"/{storeId}/table-tabs/{tabId}/cancel", new { reason, leaderPin });

    /// <summary>
    /// The billable orders of the tab rebuilt at this terminal's catalogue prices; products the
    /// local cache does not hold come back in Missing.
    /// </summary>
    public async Task<TableCartResult> BuildCartAsync(TableTabDto tab)
    {
        var orders = TableOrderIntake.BillableOrders(tab);
        var catalog = new Dictionary<Guid, ProductDetailDto>();

        using var scope = _scopeFactory.CreateScope();
        var productCache = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
        foreach (var productId in TableOrderIntake.ProductIdsToLoad(orders))
        {
            var local = await productCache.GetProductByIdAsync(productId.ToString());
            if (local?.GetProductDetails() is { } details)
            {
                catalog[productId] = details;
            }
        }

        return TableOrderIntake.BuildCart(orders, catalog);
    }
}

/// <summary>
/// POST que devolve o corpo lido ou a mensagem do servidor (ProblemDetails) pronta para o
/// operador, no mesmo formato do DeliveryService.
/// </summary>
internal static class ServerCalls
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public const string NoConnection = "Sem conexão com o servidor.";

    public static async Task<(T? Result, string? Error)> SendAsync<T>(ApiClient apiClient, string endpoint, object body)
    {
        try
        {
            using var response = await apiClient.PostRawAsync(endpoint, body);
            return await ReadAsync<T>(response);
        }
        catch (Exception)
        {
            return (default, NoConnection);
        }
    }

    /// <summary>
    /// A success without a readable body counts as an error, so callers can test the result
    /// alone.
    /// </summary>
    public static async Task<(T? Result, string? Error)> ReadAsync<T>(HttpResponseMessage response)
    {
        var rawBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return (default, DeliveryService.ExtractProblemMessage(rawBody, response.StatusCode));
        }

        var value = string.IsNullOrWhiteSpace(rawBody) ? default : JsonSerializer.Deserialize<T>(rawBody, JsonOptions);
        return value is null ? (default, "Resposta vazia do servidor.") : (value, null);
    }
}
