/*
 * Wraps the store's point-of-sale terminal endpoints on ApiClient, building every route under the
 * store id. The create, list, lookup and claim methods catch any exception and return null, so
 * callers get the same null for a failed request and for missing data. Lookup by id reuses the
 * list call with activeOnly off and searches the result in memory. Validation reads the raw HTTP
 * response itself, so it can tell a 404 apart from other failures and return a
 * TerminalValidationResult instead of null.
 */
using Brilalin.LordaZo.Core.Models.PosTerminal;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;
using System.Net;
using System.Text.Json;

namespace Brilalin.LordaZo.Core.Services;

public class PosTerminalService : IPosTerminalService
{
    private readonly ApiClient _apiClient;
    
    public PosTerminalService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }
    
    public async Task<PosTerminalResponse?> CreateTerminalAsync(Guid storeId, string name, string machineIdentifier)
    {
        try
        {
            var request = new CreatePosTerminalRequest(name, machineIdentifier);
            return await _apiClient.PostAsync<CreatePosTerminalRequest, PosTerminalResponse>($"/{storeId}/pos-terminals", request);
        }
        catch
        {
            return null;
        }
    }
    
    public async Task<List<PosTerminalResponse>?> GetTerminalsByStoreAsync(Guid storeId, bool activeOnly = true)
    {
        try
        {
            // When activeOnly is false no query string is sent at all, so which terminals come
            // back is left to the server's default.
            var query = activeOnly ? "?activeOnly=true" : "";
            return await _apiClient.GetAsync<List<PosTerminalResponse>>($"/{storeId}/pos-terminals{query}");
        }
        catch
        {
            return null;
        }
    }
    
    public async Task<PosTerminalResponse?> GetTerminalByIdAsync(Guid storeId, Guid terminalId)
    {
        try
        {
            // Asks for inactive terminals too, so an inactive id is still found; a failed list
            // request and an unknown id both end as null, and callers cannot tell them apart.
            var terminals = await GetTerminalsByStoreAsync(storeId, activeOnly: false);
            return terminals?.FirstOrDefault(t => t.Id == terminalId);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Claim an existing terminal by machine identifier.
    /// Returns terminal if found and claimed, null otherwise.
    /// </summary>
    public async Task<PosTerminalResponse?> ClaimTerminalAsync(Guid storeId, string machineIdentifier)
    {
        try
        {
            var request = new ClaimPosTerminalRequest(machineIdentifier);
            // Only the machine identifier is sent, so the server decides which terminal is
            // claimed; a failed request and an unclaimed machine both return null.
            return await _apiClient.PostAsync<ClaimPosTerminalRequest, PosTerminalResponse>($"/{storeId}/pos-terminals/claim", request);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Validate that a terminal exists and is active.
    /// Returns detailed result with distinction between:
    /// - FOUND: Terminal exists
    /// - NOT FOUND: 404 from API
    /// - API FAILURE: network error, timeout, 500, etc.
    /// </summary>
    public async Task<TerminalValidationResult> ValidateTerminalAsync(Guid storeId, Guid terminalId)
    {
        try
        {
            // The 404 test must run before the IsSuccessStatusCode test, because 404 is also a
            // non-success status and would otherwise be reported as an API failure.
            var response = await _apiClient.GetRawAsync($"/{storeId}/pos-terminals/{terminalId}/validate");
            
            // Check for 404 - terminal legitimately not found
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return TerminalValidationResult.NotFound();
            }
            
            // Check for other non-success status codes (500, 401, etc.)
            if (!response.IsSuccessStatusCode)
            {
                return TerminalValidationResult.ApiFailure($"Servidor retornou uma resposta inesperada ao validar o terminal.");
            }
            
            // Deserialize successful response
            var content = await response.Content.ReadAsStringAsync();
            // A body holding literal JSON null deserializes to null and is reported below as an
            // empty-response failure.
            var result = JsonSerializer.Deserialize<PosTerminalValidationResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (result == null)
            {
                return TerminalValidationResult.ApiFailure("Servidor retornou uma resposta vazia ao validar o terminal.");
            }
            
            return TerminalValidationResult.Success(result);
        }
        catch (HttpRequestException ex)
        {
            return TerminalValidationResult.ApiFailure($"Erro de rede: {ex.Message}");
        }
        catch (TaskCanceledException ex)
        {
            // A cancellation from any source lands here and is reported as a timeout.
            return TerminalValidationResult.ApiFailure($"Tempo esgotado: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Anything else, including a JsonException from a malformed body, lands here; the
            // narrower catches above must stay first or this one would take their cases.
            return TerminalValidationResult.ApiFailure($"Erro inesperado: {ex.Message}");
        }
    }
}
