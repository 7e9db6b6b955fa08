/*
 * Event payload recording a terminal attached to a cash register, by which user and when; ids
 * travel as strings.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class TerminalAttachedEventPayload
{
    public string CashRegisterId   { get; set; } = string.Empty;
    public string PosTerminalId    { get; set; } = string.Empty;
    public string AttachedByUserId { get; set; } = string.Empty;
    public DateTime AttachedAt     { get; set; }
}
