using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

/// <summary>
/// Outbox row: the event counts as pending while SyncedAt is null, and it is kept until a
/// synced-only cleanup removes it.
/// </summary>
[Table("LocalEvents")]
public class LocalEvent
{
    [Key]
    [MaxLength(36)]
    public string EventId { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string AggregateId { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string AggregateType { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// Required text whose shape depends on EventType; this entity does not parse it.
    /// </summary>
    [Required]
    public string Payload { get; set; } = string.Empty;

    [Required]
    public DateTime OccurredAt { get; set; }

    /// <summary>
    /// Null means not yet confirmed by an upload.
    /// </summary>
    public DateTime? SyncedAt { get; set; }

    [Required]
    [MaxLength(100)]
    public string DeviceId { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string CashRegisterId { get; set; } = string.Empty;

    /// <summary>
    /// RetryCount, LastRetryAt and LastErrorMessage are set by the sync error path; RetryCount
    /// comes from the caller, not from this entity.
    /// </summary>
    public int RetryCount { get; set; }

    public DateTime? LastRetryAt { get; set; }

    public string? LastErrorMessage { get; set; }

    /// <summary>
    /// Estado da conferência do evento pelo serviço campo/GCP (<c>VERIFIED</c> | <c>CONTESTED</c>).
    /// Só é preenchido após a sincronização (vem na resposta do upload). Null = ainda não auditado
    /// ou veio de um upload anterior ao aceite.
    /// </summary>
    [MaxLength(30)]
    public string? RejectionStatus { get; set; }

    [MaxLength(500)]
    public string? RejectionReason { get; set; }

    /// <summary>
    /// Identificador único da instalação (o mesmo do InstallationId). Usado pela resolução
    /// de conflito de caixa em ClosedToSold (regra de precedência do ganhador).
    /// </summary>
    [MaxLength(64)]
    public string? DeviceInstallId { get; set; }

    /// <summary>
    /// Sequence monotônico emitido localmente ao criar o evento. Segundo desempate da
    /// regra de precedência em ClosedToSold (entre eventos da mesma instalação).
    /// </summary>
    public long? DeviceSequence { get; set; }

    /// <summary>
    /// At most 6 characters.
    /// </summary>
    [MaxLength(6)]
    public string? LeaderPin { get; set; }
}
