namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Represents the result of a sync operation
/// </summary>
public class SyncResult
{
    /// <summary>
    /// Indicates whether the sync completed successfully
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Number of local events successfully synced to the hub
    /// </summary>
    public int EventsSynced { get; set; }

    /// <summary>
    /// True when events synced (algum push-success) mas remote_version do servidor
    /// está ausente/inválida — syncVersion não foi atualizado intencionalmente.
    /// </summary>
    public bool PushFailed { get; set; }

    /// <summary>
    /// Indicates whether reference data (products, categories, users, stores, payment methods) was updated
    /// </summary>
    public bool ReferenceDataUpdated { get; set; }

    /// <summary>
    /// Timestamp when the sync completed
    /// </summary>
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Error message if sync failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
