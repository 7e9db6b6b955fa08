namespace Brilalin.LordaZo.Core.Delivery;

/// <summary>
/// Pausa do cardapio separada do estoque: a vitrine online e montada pelo
/// `SoldOutUntil`, nao pela quantidade.
///
/// O valor `null` ou uma data ja vencida significa DISPONIVEL. Ano 9999 e a
/// pausa ate reativar. A pausa de hoje vai ate o proximo corte diario, as
/// 07:00 UTC.
/// </summary>
public static class MenuPause
{
    // Pausa ate reativar: gravada como esta data sentinela (UTC), nao como null.
    public static readonly DateTime IndefiniteUntil = new(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    // Corte diario da pausa de hoje, em UTC.
    private static readonly TimeSpan DailyResetUtc = TimeSpan.FromHours(7);

    public const string AvailableLabel = "Disponível";
    public const string TodayLabel = "Esgotado hoje";
    public const string IndefiniteLabel = "Pausado até reativar";

    /// <summary>Pausa ate reativar (ano 9999). `null` nao e pausa.</summary>
    public static bool IsIndefinite(DateTime? soldOutUntil) =>
        soldOutUntil.HasValue && soldOutUntil.Value.Year >= 9999;

    /// <summary>
    /// Null or a date at or before nowUtc means available. Both values are compared as UTC.
    /// </summary>
    public static bool IsPaused(DateTime? soldOutUntil, DateTime nowUtc) =>
        soldOutUntil.HasValue && (IsIndefinite(soldOutUntil) || soldOutUntil.Value > nowUtc);

    public static string StateLabel(DateTime? soldOutUntil, DateTime nowUtc)
    {
        if (!IsPaused(soldOutUntil, nowUtc))
        {
            return AvailableLabel;
        }

        // Every non-indefinite future date is labelled "today", even one beyond the next cutoff.
        return IsIndefinite(soldOutUntil) ? IndefiniteLabel : TodayLabel;
    }

    /// <summary>
    /// Data ate a qual pausar: o proximo corte diario. `null` quando nao pausa;
    /// a pausa ate reativar usa IndefiniteUntil.
    /// </summary>
    public static DateTime? ExpectedUntil(bool soldOut, MenuPauseDuration duration, DateTime nowUtc)
    {
        if (!soldOut)
        {
            return null;
        }

        if (duration == MenuPauseDuration.Indefinite)
        {
            return IndefiniteUntil;
        }

        // Corte ja passado vira o de amanha: nunca devolver uma data que ja passou.
        var cutoff = nowUtc.Date + DailyResetUtc;
        // If now is 05:30 UTC the result is 07:00 the same day. At exactly 07:00 or later it is
        // 07:00 the next day. SpecifyKind is needed because nowUtc.Date keeps the Kind of nowUtc,
        // which may be Unspecified.
        return DateTime.SpecifyKind(cutoff <= nowUtc ? cutoff.AddDays(1) : cutoff, DateTimeKind.Utc);
    }

    /// <summary>
    /// "117 de 182 itens" na aba dos itens, ou o mesmo em adicionais na aba dos
    /// adicionais. Os avisos dos dois totais pausados so aparecem quando ha algum.
    /// </summary>
    public static string CountLabel(int shown, int total, bool addonsTab, int pausedProducts, int pausedAddons)
    {
        // When the filter shows everything, only the total appears. The singular form is used only
        // when the total is exactly 1.
        var label = addonsTab
            ? shown == total
                ? total == 1 ? "1 adicional" : $"{total} adicionais"
                : $"{shown} de {total} adicionais"
            : shown == total
                ? total == 1 ? "1 item no cardapio" : $"{total} itens no cardapio"
                : $"{shown} de {total} itens";

        var paused = new List<string>();
        if (pausedProducts > 0)
        {
            paused.Add(pausedProducts == 1 ? "1 produto pausado" : $"{pausedProducts} produtos pausados");
        }

        if (pausedAddons > 0)
        {
            paused.Add(pausedAddons == 1 ? "1 adicional pausado" : $"{pausedAddons} adicionais pausados");
        }

        // For example: "117 de 182 itens - 2 produtos pausados, 1 adicional pausado".
        return paused.Count == 0 ? label : label + " - " + string.Join(", ", paused);
    }
}
