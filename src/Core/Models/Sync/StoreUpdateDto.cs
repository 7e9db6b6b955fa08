/*
 * Store snapshot delivered in SyncUpdatesResponse.Stores: name and active flag, a nullable int
 * emission mode, nullable fiscal identity and address fields, and a leader PIN credential.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public class StoreUpdateDto
{
    public Guid StoreId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int? FiscalEmissionMode { get; set; }
    public string? Cnpj { get; set; }
    public string? LegalName { get; set; }
    public string? IE { get; set; }
    public string? FiscalStreet { get; set; }
    public string? FiscalNumber { get; set; }
    public string? FiscalNeighborhood { get; set; }
    public string? FiscalCity { get; set; }
    public string? FiscalUF { get; set; }
    public string? FiscalZipCode { get; set; }
    /// <summary>
    /// There is no plain PIN field; only the hash and its salt are carried.
    /// </summary>
    public string? LeaderPinHash { get; set; }
    public string? LeaderPinSalt { get; set; }
    public bool IsFiscalActive { get; set; }
}
