/*
 * Pure helpers for the kitchen display board. They sort and filter ticket DTOs into status
 * columns, count open tickets per source, offer status moves and turn timestamps into waiting
 * labels. A caller polling on PollInterval can compare Signature values between snapshots, spot
 * arrivals with NewTicketIds and merge single updates with ApplyTicket. WaitingMinutes expects the
 * offset returned by ClockOffset.
 */
using Brilalin.LordaZo.Core.Models.Kitchen;

namespace Brilalin.LordaZo.Core.Kitchen;

public sealed record KitchenAction(string To, string Label);

public static class KitchenBoard
{
    /// <summary>
    /// Filter key matching every ticket whatever its source.
    /// </summary>
    public const string AllSources = "all";

    /// <summary>
    /// With these thresholds, 10 to 19 minutes is Warn and 20 or more is Late.
    /// </summary>
    public const int WarnMinutes = 10;
    public const int LateMinutes = 20;

    public static readonly IReadOnlyList<(string Status, string Title)> Columns =
    [
        (KitchenTicketStatuses.Pending, "Novos"),
        (KitchenTicketStatuses.Preparing, "Em preparo"),
        (KitchenTicketStatuses.Ready, "Prontos")
    ];

    public static readonly IReadOnlyList<(string Key, string Label)> SourceFilters =
    [
        (AllSources, "Todos"),
        (KitchenTicketSources.Counter, "Balcão"),
        (KitchenTicketSources.Table, "Mesa"),
        (KitchenTicketSources.Delivery, "Delivery")
    ];

    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Source comparison is exact and case-sensitive; only AllSources bypasses it.
    /// </summary>
    private static bool Matches(KitchenTicketDto ticket, string filter) =>
        filter == AllSources || ticket.Source == filter;

    private static bool IsOpen(KitchenTicketDto ticket) =>
        ticket.Status is KitchenTicketStatuses.Pending
            or KitchenTicketStatuses.Preparing
            or KitchenTicketStatuses.Ready;

    public static List<KitchenTicketDto> ColumnTickets(
        IEnumerable<KitchenTicketDto> tickets,
        string status,
        string filter) =>
        [.. tickets.Where(t => t.Status == status && Matches(t, filter)).OrderBy(t => t.ReceivedAt)];

    public static List<KitchenTicketDto> CancelledTickets(IEnumerable<KitchenTicketDto> tickets, string filter) =>
        [.. tickets.Where(
                t => t.Status == KitchenTicketStatuses.Cancelled && Matches(t, filter))
            .OrderBy(t => t.ReceivedAt)];

    /// <summary>
    /// Newest first, using UpdatedAt when DeliveredAt is missing; no source filter applies here.
    /// </summary>
    public static List<KitchenTicketDto> RecentlyDelivered(IEnumerable<KitchenTicketDto> tickets) =>
        [.. tickets.Where(t => t.Status == KitchenTicketStatuses.Delivered)
            .OrderByDescending(t => t.DeliveredAt ?? t.UpdatedAt)];

    public static Dictionary<string, int> CountBySource(IEnumerable<KitchenTicketDto> tickets)
    {
        // Only pending, preparing and ready tickets count, so the AllSources entry is the open
        // total, e.g. 2 counter plus 1 table gives 3.
        var open = tickets.Where(IsOpen).ToList();
        return SourceFilters.ToDictionary(
            f => f.Key,
            f => open.Count(t => Matches(t, f.Key)));
    }

    /// <summary>
    /// Forward flow pending, preparing, ready, delivered; any other status gets null.
    /// </summary>
    public static KitchenAction? NextAction(string status) => status switch
    {
        KitchenTicketStatuses.Pending => new KitchenAction(KitchenTicketStatuses.Preparing, "Iniciar preparo"),
        KitchenTicketStatuses.Preparing => new KitchenAction(KitchenTicketStatuses.Ready, "Pronto"),
        KitchenTicketStatuses.Ready => new KitchenAction(KitchenTicketStatuses.Delivered, "Entregue"),
        _ => null
    };

    /// <summary>
    /// Side moves skip straight to ready or step one status back; other statuses get an empty list.
    /// </summary>
    public static IReadOnlyList<KitchenAction> SecondaryActions(string status) => status switch
    {
        KitchenTicketStatuses.Pending =>
        [
            new KitchenAction(KitchenTicketStatuses.Ready, "Já está pronto")
        ],
        KitchenTicketStatuses.Preparing =>
        [
            new KitchenAction(KitchenTicketStatuses.Pending, "Voltar para novos")
        ],
        KitchenTicketStatuses.Ready =>
        [
            new KitchenAction(KitchenTicketStatuses.Preparing, "Voltar para preparo")
        ],
        KitchenTicketStatuses.Delivered =>
        [
            new KitchenAction(KitchenTicketStatuses.Ready, "Voltar para prontos")
        ],
        _ => []
    };

    /// <summary>
    /// Server time minus local time, e.g. server 12:00:30 against local 12:00:00 gives +30 s; a
    /// default server time gives zero, leaving the local clock as is.
    /// </summary>
    public static TimeSpan ClockOffset(DateTime serverTimeUtc, DateTime localNowUtc) =>
        serverTimeUtc == default ? TimeSpan.Zero : serverTimeUtc.ToUniversalTime() - localNowUtc;

    public static int WaitingMinutes(KitchenTicketDto ticket, DateTime localNowUtc, TimeSpan offset)
    {
        // Ready tickets count from ReadyAt, or ReceivedAt when it is unset.
        var since = ticket.Status == KitchenTicketStatuses.Ready
            ? ticket.ReadyAt ?? ticket.ReceivedAt
            : ticket.ReceivedAt;

        var correctedNow = localNowUtc + offset;
        var minutes = (correctedNow - since.ToUniversalTime()).TotalMinutes;
        // Rounded down and clamped at zero, e.g. 9.8 minutes gives 9 and a future timestamp gives
        // 0.
        return minutes <= 0 ? 0 : (int)Math.Floor(minutes);
    }

    public static KitchenElapsedLevel ElapsedLevel(int minutes) =>
        minutes >= LateMinutes ? KitchenElapsedLevel.Late :
        minutes >= WarnMinutes ? KitchenElapsedLevel.Warn :
        KitchenElapsedLevel.Ok;

    public static string ElapsedText(int minutes)
    {
        if (minutes < 1)
            return "agora";
        if (minutes < 60)
            return $"{minutes} min";

        // E.g. 125 minutes gives "2 h 05".
        var hours = minutes / 60;
        var rest = minutes % 60;
        return $"{hours} h {rest.ToString("00", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    public static string? ServiceModeLabel(string? serviceMode) => serviceMode switch
    {
        KitchenTicketServiceModes.DineIn => "Comer aqui",
        KitchenTicketServiceModes.Takeaway => "Levar",
        KitchenTicketServiceModes.Delivery => "Entrega",
        _ => null
    };

    public static string? ScheduledText(DateTime? scheduledFor)
    {
        if (scheduledFor is null)
            return null;

        // Subtracts a fixed three hours from UTC rather than using the machine's time zone.
        var local = scheduledFor.Value.ToUniversalTime().AddHours(-3);
        return "Agendado " + local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static List<Guid> NewTicketIds(
        IReadOnlyCollection<KitchenTicketDto>? previous,
        IEnumerable<KitchenTicketDto> next)
    {
        // Without a previous snapshot nothing counts as new, so a first load flags no ticket.
        if (previous is null)
            return [];

        var known = previous.Select(t => t.TicketId).ToHashSet();
        return
        [
            .. next
                .Where(t => t.Status == KitchenTicketStatuses.Pending && !known.Contains(t.TicketId))
                .Select(t => t.TicketId)
        ];
    }

    public static List<KitchenTicketDto> ApplyTicket(
        IEnumerable<KitchenTicketDto> tickets,
        KitchenTicketDto updated,
        bool dismissed = false)
    {
        // Works on a copy, leaving the input unchanged; a dismissed ticket is removed, otherwise
        // it replaces the entry with its id or is appended.
        var list = tickets.ToList();
        var index = list.FindIndex(t => t.TicketId == updated.TicketId);
        if (dismissed)
        {
            if (index >= 0)
                list.RemoveAt(index);
            return list;
        }

        if (index >= 0)
            list[index] = updated;
        else
            list.Add(updated);
        return list;
    }

    /// <summary>
    /// Ordering by id makes the result independent of input order; it changes when a matching
    /// ticket is added, removed, or changes Status or UpdatedAt.
    /// </summary>
    public static string Signature(IEnumerable<KitchenTicketDto> tickets, string filter) =>
        string.Join(
            "|",
            tickets.Where(t => Matches(t, filter))
                .OrderBy(t => t.TicketId)
                .Select(t => $"{t.TicketId:N}:{t.Status}:{t.UpdatedAt.Ticks}"));
}
