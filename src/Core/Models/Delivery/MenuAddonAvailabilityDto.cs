/*
 * Sold-out state of one add-on: optional end time, sold-out and indefinite flags, and a product
 * count.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class MenuAddonAvailabilityDto
{
    public Guid AddonId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? SoldOutUntil { get; set; }
    public bool IsSoldOut { get; set; }
    public bool IsIndefinite { get; set; }
    public int ProductCount { get; set; }
}
