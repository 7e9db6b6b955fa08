using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brilalin.LordaZo.Features.Kitchen;

/// <summary>One board column: its stage label, an accent for the strip and its own list of cards.</summary>
public class KitchenColumnView : ObservableObject
{
    /// <summary>
    /// Status must match the values KitchenBoard.ColumnTickets filters on; Title and Accent are for
    /// display only.
    /// </summary>
    public KitchenColumnView(string status, string title, string accent)
    {
        Status = status;
        Title = title;
        Accent = accent;
    }

    public string Status { get; }

    public string Title { get; }

    public string Accent { get; }

    public ObservableCollection<KitchenTicketCard> Tickets { get; } = new();

    public int Count => Tickets.Count;

    public bool IsEmpty => Tickets.Count == 0;

    /// <summary>
    /// Count and IsEmpty are computed from Tickets, so the owner calls this after refilling the
    /// list; without it the header stays stale.
    /// </summary>
    public void NotifyCount()
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(IsEmpty));
    }
}
