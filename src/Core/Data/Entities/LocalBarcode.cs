/*
 * Cached barcodes, each row linking a code to a product in one store and optionally to a variation
 * or variant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("LocalBarcodes")]
public class LocalBarcode
{
    [Key]
    [MaxLength(36)]
    public string BarcodeId { get; set; } = string.Empty;

    /// <summary>
    /// Code is not the key, so several rows may carry it; FindBarcodeAsync narrows lookups by store
    /// as well.
    /// </summary>
    [Required]
    [MaxLength(48)]
    public string Code { get; set; } = string.Empty;

    [Required]
    [MaxLength(36)]
    public string ProductId { get; set; } = string.Empty;

    [MaxLength(36)]
    public string? VariationId { get; set; }

    [MaxLength(36)]
    public string? VariantId { get; set; }

    [Required]
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    public bool IsPrimary { get; set; }
}
