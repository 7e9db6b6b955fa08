using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Kitchen;
using Brilalin.LordaZo.Core.Models.Kitchen;

namespace Brilalin.LordaZo.Features.Kitchen;

/// <summary>
/// An action shown on a kitchen card, bound to its ticket: the status it moves the ticket to
/// and the label to show.
/// </summary>
public sealed record KitchenCardAction(KitchenTicketCard Card, string To, string Label);

/// <summary>
/// One kitchen ticket as shown on a board card. Presentation state (the elapsed text, its colour
/// band, the busy flag while a status change is in flight) lives here, not on the DTO.
/// </summary>
public partial class KitchenTicketCard : ObservableObject
{
    /// <summary>
    /// Set while a status change is in flight for this card.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Actions capture this card, so the constructor builds them here rather than leaving them to
    /// the caller.
    /// </summary>
    public KitchenTicketCard(KitchenTicketDto dto, bool isNew)
    {
        Dto = dto;
        IsNew = isNew;

        // The status moves are fixed from the status the DTO carries at construction; a later
        // status change needs a new card.
        var primary = KitchenBoard.NextAction(dto.Status);
        PrimaryAction = primary == null ? null : new KitchenCardAction(this, primary.To, primary.Label);
        SecondaryActions = KitchenBoard.SecondaryActions(dto.Status)
            .Select(a => new KitchenCardAction(this, a.To, a.Label))
            .ToList();

        // Single lines are flagged "para viagem" only when the ticket as a whole is neither
        // takeaway nor delivery.
        var flagTakeawayLines = dto.ServiceMode is not ("Takeaway" or "Delivery");
        // Each line decides its own takeaway flag only when the ticket allows it; a takeaway or
        // delivery ticket never flags single lines.
        Items = dto.Items.Select(i => new KitchenItemLine(i, flagTakeawayLines)).ToList();
    }

    public KitchenTicketDto Dto { get; }

    /// <summary>Whether the ticket was new when the card was created; fixed for the card's life.</summary>
    public bool IsNew { get; }

    public string Number => Dto.Number;

    public string Origin => Dto.Origin;

    /// <summary>The card's identifying line, joining number and origin (for example "L-042 - Balcão").</summary>
    public string Summary => $"{Dto.Number} - {Dto.Origin}";

    /// <summary>The ordering customer's name when the ticket carries one; null otherwise.</summary>
    public string? CustomerName => string.IsNullOrWhiteSpace(Dto.CustomerName) ? null : Dto.CustomerName;

    public bool HasCustomerName => CustomerName != null;

    /// <summary>One compact summary line for folded/glance views: "1x X, 1x Y, ...".</summary>
    public string ItemsSummary => string.Join(", ", Dto.Items.Select(i => $"{i.Quantity}x {i.Name}"));

    /// <summary>Service mode as shown on the ticket card (null when there is none to show).</summary>
    public string? ServiceModeLabel => KitchenBoard.ServiceModeLabel(Dto.ServiceMode);

    public bool HasServiceMode => ServiceModeLabel != null;

    /// <summary>Requested time text, null when the ticket has none.</summary>
    public string? ScheduledText => KitchenBoard.ScheduledText(Dto.ScheduledFor);

    public bool HasScheduled => ScheduledText != null;

    /// <summary>
    /// A blank or whitespace note gives null, which hides the note and turns HasNote false.
    /// </summary>
    public string? Note => string.IsNullOrWhiteSpace(Dto.Note) ? null : "Obs. do pedido: " + Dto.Note;

    public bool HasNote => Note != null;

    public IReadOnlyList<KitchenItemLine> Items { get; }

    /// <summary>The status advance surfaced on the card (null when there is none).</summary>
    public KitchenCardAction? PrimaryAction { get; }

    public bool HasPrimaryAction => PrimaryAction != null;

    /// <summary>Further status moves offered on the card.</summary>
    public IReadOnlyList<KitchenCardAction> SecondaryActions { get; }

    /// <summary>
    /// The elapsed text and colours stay at their defaults until RefreshElapsed is first called.
    /// </summary>
    [ObservableProperty]
    private string _elapsedText = string.Empty;

    [ObservableProperty]
    private string _elapsedBackground = "#E5E7EB";

    [ObservableProperty]
    private string _elapsedForeground = "#374151";

    [ObservableProperty]
    private bool _isLate;

    /// <summary>
    /// Recomputes the elapsed text and its colour band from the ticket's waiting minutes.
    /// </summary>
    public void RefreshElapsed(System.DateTime nowUtc, System.TimeSpan offset)
    {
        // Waiting minutes depend on the caller's clock and offset, so the card never reads the
        // system time itself.
        var minutes = KitchenBoard.WaitingMinutes(Dto, nowUtc, offset);
        ElapsedText = KitchenBoard.ElapsedText(minutes);
        var level = KitchenBoard.ElapsedLevel(minutes);
        // IsLate follows only the Late band; Warn keeps it false.
        IsLate = level == KitchenElapsedLevel.Late;
        (ElapsedBackground, ElapsedForeground) = level switch
        {
            KitchenElapsedLevel.Warn => ("#F59E0B", "#11141A"),
            KitchenElapsedLevel.Late => ("#DC2626", "#FFFFFF"),
            _ => ("#E5E7EB", "#374151"),
        };
    }
}

/// <summary>One ticket line: quantity + name, optional modifiers and note.</summary>
public sealed class KitchenItemLine
{
    public KitchenItemLine(KitchenTicketItemDto item, bool flagTakeaway)
    {
        Quantity = $"{item.Quantity}x";
        Name = item.Name;
        Details = item.Details;
        Note = string.IsNullOrWhiteSpace(item.Note) ? null : "Obs: " + item.Note;
        // True only when both the ticket permits line flags and the item itself is marked
        // takeaway.
        Takeaway = flagTakeaway && item.Takeaway;
    }

    public string Quantity { get; }
    public string Name { get; }
    public IReadOnlyList<string> Details { get; }
    public string? Note { get; }
    public bool HasNote => Note != null;

    /// <summary>Line is flagged for takeaway packaging.</summary>
    public bool Takeaway { get; }
}
