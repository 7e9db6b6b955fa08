using Brilalin.LordaZo.Core.Models.Sync;

namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// DTO para requisição de sincronização de eventos com HUB
/// </summary>
public class SyncEventsRequest
{
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add events straight away.
    /// </summary>
    public List<SyncEventDto> Events { get; set; } = [];
    public string DeviceId { get; set; } = string.Empty;
}
