using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>
/// Comandas que ficaram abertas de um caixa que terminou (fechado ou desvinculado) são
/// "retidas": só são cobradas no caixa atual depois de confirmação, ou são canceladas.
/// </summary>
public static class TabRetention
{
    /// <summary>As comandas retidas, numa lista à parte, para quem as percorre poder fechá-las.</summary>
    public static List<SaleTab> Retained(IEnumerable<SaleTab> tabs) => tabs.Where(t => t.IsRetained).ToList();

    /// <summary>
    /// O estado gravado a restaurar, ou null quando não há comanda. As comandas com itens
    /// gravadas sob outro caixa que não o atual ficam retidas desse caixa.
    /// </summary>
    public static StoredTabState? Resolve(StoredTabState? state, Guid? currentCashRegisterId)
    {
        if (state == null || state.Tabs.Count == 0) return null;

        if (state.CashRegisterId is { } savedId && savedId != currentCashRegisterId)
        {
            foreach (var tab in state.Tabs.Where(t => t.RetainedFromCashRegisterId == null && t.Items is { Count: > 0 }))
                tab.RetainedFromCashRegisterId = savedId;
        }

        return state;
    }

    /// <summary>Cobrável sem perguntar: não é comanda retida.</summary>
    public static bool CanCharge(SaleTab? tab) => tab?.IsRetained != true;
}
