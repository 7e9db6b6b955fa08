/*
 * Fiscal document state delivered in SyncUpdatesResponse.FiscalDocuments; Status and EmissionType
 * are plain strings whose accepted values the inline comments list, and numbering, keys and
 * timestamps are nullable.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public class FiscalDocumentUpdateDto
{
    public Guid FiscalDocumentId { get; set; }
    public Guid OrderId { get; set; }
    public string Status { get; set; } = string.Empty;      // "authorized" | "cancelled"
    public int? Number { get; set; }
    public int? Series { get; set; }
    public string? AccessKey { get; set; }
    public string? ProtocolNumber { get; set; }
    public string? QrCodeContent { get; set; }
    public string? ConsultationUrl { get; set; }
    public DateTime? AuthorizedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string EmissionType { get; set; } = string.Empty; // "NFCe" | "SAT"
    /// <summary>
    /// Nullable error pair; either part may be absent independently of Status.
    /// </summary>
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public DateTime UpdatedAt { get; set; }
}
