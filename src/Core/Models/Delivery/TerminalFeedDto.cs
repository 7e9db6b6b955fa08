/*
 * Pairs the feed entries with the delivery queue snapshot; both lists start empty.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class TerminalFeedDto
{
    public List<TerminalFeedEntryDto> Orders { get; set; } = new();
    public List<DeliveryOrderDto> Queue { get; set; } = new();
}
