using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Core.Models.Exchanges;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Vale-troca no servidor: consulta do código, reserva (hold) de um valor para a venda e a
/// liberação da reserva quando a venda é desfeita. Não há cache: sem conexão, nada é consultado.
/// </summary>
public class StoreCreditService : IStoreCreditService
{
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);

    private readonly ApiClient _apiClient;

    public StoreCreditService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<bool> IsServerReachableAsync() => _apiClient.PingServerAsync(PingTimeout);

    public Task<StoreCreditCallResult<StoreCreditLookupDto>> LookupAsync(Guid storeId, string code)
        => CallAsync<StoreCreditLookupDto>(() => _apiClient.GetRawAsync($"/{storeId}/store-credits/{CodeSegment(code)}"));

    public Task<StoreCreditCallResult<StoreCreditHoldDto>> HoldAsync(
        Guid storeId, string code, Guid orderId, decimal amount, Guid? posTerminalId)
        => CallAsync<StoreCreditHoldDto>(() => _apiClient.PostRawAsync(
            $"/{storeId}/store-credits/{CodeSegment(code)}/holds", new { orderId, amount, posTerminalId }));

    /// <summary>
    /// False when the hold could not be released (no connection, unknown or already used by a
    /// sale); the amount then stays reserved on the server.
    /// </summary>
    public async Task<bool> ReleaseHoldAsync(Guid storeId, Guid holdId)
    {
        try
        {
            using var response = await _apiClient.DeleteRawAsync($"/{storeId}/store-credits/holds/{holdId}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<decimal?> GetReturnedAmountAsync(Guid storeId, Guid orderId)
    {
        try
        {
            var response = await _apiClient.GetAsync<ReturnedAmountResponse>(
                $"/{storeId}/store-credits/orders/{orderId}/returned-amount");
            return response?.ReturnedAmount;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record ReturnedAmountResponse(Guid OrderId, decimal? ReturnedAmount);

    private static string CodeSegment(string code)
        => Uri.EscapeDataString(StoreCreditRules.NormalizeCode(code) ?? code.Trim());

    private static async Task<StoreCreditCallResult<T>> CallAsync<T>(Func<Task<HttpResponseMessage>> send)
        where T : class
    {
        try
        {
            using var response = await send();
            var (value, error) = await ServerCalls.ReadAsync<T>(response);
            return new StoreCreditCallResult<T>(value, error, IsOffline: false);
        }
        catch (HttpRequestException)
        {
            return new StoreCreditCallResult<T>(null, StoreCreditRules.OfflineNotice, IsOffline: true);
        }
        catch (TaskCanceledException)
        {
            return new StoreCreditCallResult<T>(null, StoreCreditRules.OfflineNotice, IsOffline: true);
        }
        catch (Exception)
        {
            return new StoreCreditCallResult<T>(null, "Resposta inválida do servidor.", IsOffline: false);
        }
    }
}
