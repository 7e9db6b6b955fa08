/*
 * Describes a kitchen board snapshot as plain data: a board holds a server time and a list of
 * tickets, and each ticket holds its source, number, timing milestones, status text and item
 * lines.
 */
namespace Brilalin.LordaZo.Core.Models.Kitchen;

public class KitchenBoardDto
{
    public DateTime ServerTime { get; set; }
    public List<KitchenTicketDto> Tickets { get; set; } = [];
}

public class KitchenTicketDto
{
    public Guid TicketId { get; set; }
    public string Source { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
    public string? Note { get; set; }
    public DateTime? ScheduledFor { get; set; }
    public DateTime ReceivedAt { get; set; }
    /// <summary>
    /// The start, ready, delivered and cancelled times are nullable, so a ticket that has not
    /// reached a stage carries null there.
    /// </summary>
    public DateTime? StartedAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Status is free text, and nothing here limits its values.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public List<KitchenTicketItemDto> Items { get; set; } = [];
}

public class KitchenTicketItemDto
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? Note { get; set; }
    /// <summary>Variação, adicionais e componentes, uma linha cada.</summary>
    public List<string> Details { get; set; } = [];
    /// <summary>
    /// Takeaway is set per item, so one ticket can mix items.
    /// </summary>
    public bool Takeaway { get; set; }
}
