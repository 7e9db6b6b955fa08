using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("LocalStores")]
public class LocalStore
{
    [Key]
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// At most 14 characters, so the CNPJ must be stored without punctuation.
    /// </summary>
    [MaxLength(14)]
    public string? Cnpj { get; set; }

    public int? FiscalEmissionMode { get; set; }

    /// <summary>
    /// Null and 1 both count as automatic, so a store synced without a mode behaves as automatic;
    /// any other value, such as 2, does not.
    /// </summary>
    [NotMapped]
    public bool IsAutomaticEmission => FiscalEmissionMode is null or 1;

    public bool IsFiscalActive { get; set; }

    [MaxLength(200)]
    public string? LegalName { get; set; }

    [MaxLength(20)]
    public string? IE { get; set; }

    [MaxLength(200)]
    public string? FiscalStreet { get; set; }

    [MaxLength(20)]
    public string? FiscalNumber { get; set; }

    [MaxLength(100)]
    public string? FiscalNeighborhood { get; set; }

    [MaxLength(100)]
    public string? FiscalCity { get; set; }

    [MaxLength(2)]
    public string? FiscalUF { get; set; }

    [MaxLength(10)]
    public string? FiscalZipCode { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Sal+iterações+hash PBKDF2 do PIN de líder da loja (fallback offline: em vez de
    /// sempre pedir login do usuário de logística, confirma o cancelamento pelo PIN de
    /// um líder conhecido localmente).
    /// </summary>
    [MaxLength(128)]
    public string? LeaderPinHash { get; set; }

    /// <summary>
    /// The salt is kept apart from the hash, and both are needed to check a leader PIN.
    /// </summary>
    [MaxLength(64)]
    public string? LeaderPinSalt { get; set; }

    [Required]
    public DateTime UpdatedAt { get; set; }
}
