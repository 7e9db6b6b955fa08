/*
 * Cached product categories per store, read by id or as active lists through
 * IProductCacheRepository.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("LocalCategories")]
public class LocalCategory
{
    [Key]
    [MaxLength(36)]
    public string CategoryId { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// New rows start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;

    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    /// <summary>
    /// DateTime is non-nullable, so an unset value stays DateTime.MinValue rather than failing
    /// Required.
    /// </summary>
    [Required]
    public DateTime UpdatedAt { get; set; }

    [MaxLength(500)]
    public string? ImageCachePath { get; set; }

    public int SortOrder { get; set; }
}
