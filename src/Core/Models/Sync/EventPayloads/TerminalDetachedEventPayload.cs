/*
 * Counterpart payload for a terminal detached from a cash register, with string ids and time.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class TerminalDetachedEventPayload
{
    public string CashRegisterId { get; set; } = string.Empty;
    public string PosTerminalId  { get; set; } = string.Empty;
    public DateTime DetachedAt   { get; set; }
}
