using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Publicador de eventos com persistência local (padrão Event Queue + Sync Worker).
/// O publicador NÃO envia eventos; o <see cref="ISyncWorker"/> é responsável pelo envio.
/// </summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceScopeFactory _scopeFactory;
    // Cache em memória da identidade do dispositivo (1x por processo)
    private static readonly Lazy<string> _deviceId = new(GenerateDeviceId);
    /// <summary>
    /// Cached after the first lookup; a null or empty id is looked up again on the next publish.
    /// </summary>
    private string? _installationId; // 1x por processo
    // Assinar evento + reservar sequence é atômico no dispositivo
    private readonly SemaphoreSlim _sequenceLock = new(1, 1);

    public EventPublisher(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Publica evento e persiste na fila local (SQLite).
    /// Retorna imediatamente após persistência — envio é feito pelo SyncWorker.
    /// </summary>
    public async Task<string> PublishAsync<TEvent>(
        string aggregateId,
        string aggregateType,
        string eventType,
        TEvent eventData,
        string storeId,
        string cashRegisterId,
        string? leaderPin = null)
    {
        var eventId = Guid.NewGuid().ToString();

        var localEvent = new LocalEvent
        {
            EventId = eventId,
            AggregateId = aggregateId,
            AggregateType = aggregateType,
            EventType = eventType,
            Payload = JsonSerializer.Serialize(eventData),
            OccurredAt = DateTime.UtcNow,
            SyncedAt = null,
            RetryCount = 0,
            LastErrorMessage = null,
            DeviceId = GetDeviceId(),
            StoreId = storeId,
            CashRegisterId = cashRegisterId,
            LeaderPin = leaderPin
        };

        using var scope = _scopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILocalEventRepository>();

        // Sequence assinado aqui, na publicação.
        await _sequenceLock.WaitAsync();
        try
        {
            // Order matters: the max lookup and the insert must stay inside the lock, otherwise
            // two concurrent publishes could read the same max and get the same sequence.
            if (DeviceSequence.TakesSequence(localEvent))
            {
                _installationId ??= await repository.GetOrCreateInstallationIdAsync();
                // Without an installation id the event is still stored, but with no install id or
                // sequence.
                if (!string.IsNullOrEmpty(_installationId))
                {
                    localEvent.DeviceInstallId = _installationId;
                    // Example: if the highest stored sequence is 41 the new event gets 42; with
                    // none stored it gets 1.
                    localEvent.DeviceSequence = DeviceSequence.Next(
                        await repository.GetMaxDeviceSequenceAsync(_installationId));
                }
            }
            await repository.AddEventAsync(localEvent);
        }
        finally
        {
            _sequenceLock.Release();
        }

        return eventId;
    }

    /// <summary>
    /// Retorna o DeviceId (hostname + username + sufixo randômico 8hex)
    /// </summary>
    public string GetDeviceId() => _deviceId.Value;

    /// <summary>
    /// Gera deviceId único: HOSTNAME-USERNAME-XXXXXXXX
    /// Exemplo: LOJA-01-operador-a1b2c3d4
    /// O sufixo vem de um Guid.NewGuid() e não é persistido: muda a cada execução do app.
    /// </summary>
    private static string GenerateDeviceId()
    {
        var host = Environment.MachineName ?? "UNKNOWN";
        var user = Environment.UserName ?? "UNKNOWN";
        // The 8 hex characters come from a fresh Guid each process start, so the device id differs
        // between runs while the installation id persists.
        var rand = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"{host}-{user}-{rand}";
    }
}
