namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Evento local enviado ao HUB em POST /sync/events.
/// </summary>
public class SyncEventDto
{
    public string EventId { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string CashRegisterId { get; set; } = string.Empty;
    public string? DeviceInstallId { get; set; }
    public long? DeviceSequence { get; set; }
    public string? LeaderPin { get; set; }
}

/// <summary>
/// Resposta de POST /sync/events: os ids aceitos e os recusados com o motivo.
/// </summary>
public class SyncEventsResponse
{
    public List<string> SuccessfulEventIds { get; set; } = [];
    public List<FailedSyncEventDto> FailedEvents { get; set; } = [];
}

public class FailedSyncEventDto
{
    public string EventId { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
