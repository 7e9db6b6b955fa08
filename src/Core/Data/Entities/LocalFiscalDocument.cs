using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("LocalFiscalDocuments")]
public class LocalFiscalDocument
{
    /// <summary>
    /// Keyed by OrderId, so each order holds at most one cached fiscal document and an upsert
    /// replaces it.
    /// </summary>
    [Key]
    [MaxLength(36)]
    public string OrderId { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string FiscalDocumentId { get; set; } = string.Empty;

    [Required]
    [MaxLength(30)]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Espelho da API (<c>FiscalEmissionType</c>): <c>Automatic</c> | <c>Manual</c>.
    /// Manual → venda vira VendaPendenteDANFE (cupom físico que identifica o pedido);
    /// Automatic → segue o fluxo online/offline atual (SaleSynced quando emite).
    /// Vem na resposta de <c>GET /fiscal/documents/status</c>.
    /// </summary>
    [MaxLength(30)]
    public string EmissionType { get; set; } = string.Empty;

    public int? Number { get; set; }

    public int? Series { get; set; }

    /// <summary>
    /// Access key, 44 characters at most.
    /// </summary>
    [MaxLength(44)]
    public string? AccessKey { get; set; }

    [MaxLength(50)]
    public string? ProtocolNumber { get; set; }

    public string? QrCodeContent { get; set; }

    [MaxLength(500)]
    public string? ConsultationUrl { get; set; }

    public DateTime? AuthorizedAt { get; set; }

    public DateTime? CancelledAt { get; set; }

    [MaxLength(20)]
    public string? LastErrorCode { get; set; }

    [MaxLength(500)]
    public string? LastErrorMessage { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Requires status Authorized plus both AccessKey and QrCodeContent; an authorized document
    /// missing either cannot print.
    /// </summary>
    public bool CanPrintDanfe => Status == "Authorized" && !string.IsNullOrWhiteSpace(AccessKey) && !string.IsNullOrWhiteSpace(QrCodeContent);

    /// <summary>
    /// Only these four exact, case-sensitive strings are final; any other status counts as still in
    /// progress.
    /// </summary>
    public bool IsFinal => Status is "Authorized" or "Rejected" or "Failed" or "Cancelled";
}
