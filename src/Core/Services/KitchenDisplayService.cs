using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Quadro da cozinha (KDS) no servidor: leitura do quadro, mudança de etapa conferida pela etapa
/// atual esperada, retirada do quadro e o envio da venda do balcão para a cozinha.
/// </summary>
public class KitchenDisplayService : IKitchenDisplayService
{
    private static readonly TimeSpan[] CounterRetryDelays = [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15)];

    private readonly ApiClient _apiClient;

    public KitchenDisplayService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<KitchenBoardDto?> GetBoardAsync(Guid storeId)
    {
        try
        {
            return await _apiClient.GetAsync<KitchenBoardDto>($"/{storeId}/kitchen/board");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The server refuses the change when the ticket is no longer in <paramref name="from"/>, so
    /// two screens cannot move the same ticket twice.
    /// </summary>
    public Task<(KitchenTicketDto? Ticket, string? Error)> ChangeStatusAsync(Guid storeId, Guid ticketId, string from, string to)
        => ServerCalls.SendAsync<KitchenTicketDto>(_apiClient,
            $"/{storeId}/kitchen/tickets/{ticketId}/status", new { expectedStatus = from, status = to });

    public Task<(KitchenTicketDto? Ticket, string? Error)> DismissAsync(Guid storeId, Guid ticketId)
        => ServerCalls.SendAsync<KitchenTicketDto>(_apiClient,
            $"/{storeId}/kitchen/tickets/{ticketId}/dismiss", new { });

    /// <summary>
    /// Sent in the background; the server keys the ticket by the sale id, so a retry after a lost
    /// answer never makes a second ticket. A refusal (4xx) is not retried.
    /// </summary>
    public void ReportCounterSale(Guid storeId, CounterKitchenTicketRequest ticket)
    {
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var response = await _apiClient.PostRawAsync($"/{storeId}/kitchen/counter-tickets", ticket);
                    var status = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode || (status >= 400 && status < 500 && status is not (401 or 408 or 429)))
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    // sem conexão — tenta de novo abaixo
                }

                if (attempt >= CounterRetryDelays.Length)
                {
                    return;
                }

                await Task.Delay(CounterRetryDelays[attempt]);
            }
        });
    }
}
