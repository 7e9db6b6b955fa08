/*
 * Keeps the last sync time and optional metadata per checkpoint key, read and written by key
 * through IProductCacheRepository's checkpoint methods.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("SyncCheckpoints")]
public class SyncCheckpoint
{
    [Key]
    [MaxLength(100)]
    public string Key { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string DeviceId { get; set; } = string.Empty;

    [Required]
    public DateTime LastSyncTimestamp { get; set; }

    public string? Metadata { get; set; }
}
