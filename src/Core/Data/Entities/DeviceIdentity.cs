/*
 * Key-value table for device identity entries; InstallationIdKey names the row holding the
 * installation id, and Value has the same 64-character cap as LocalEvent.DeviceInstallId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

[Table("DeviceIdentities")]
public class DeviceIdentity
{
    public const string InstallationIdKey = "InstallationId";

    [Key]
    [MaxLength(50)]
    public string Key { get; set; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string Value { get; set; } = string.Empty;
}
