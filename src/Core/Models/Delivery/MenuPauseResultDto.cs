/*
 * Sold-out flags and optional end time returned after a menu pause.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class MenuPauseResultDto
{
    public bool IsSoldOut { get; set; }
    public DateTime? SoldOutUntil { get; set; }
    public bool IsIndefinite { get; set; }
}
