namespace Brilalin.LordaZo.Core.Models.Preferences;

/// <summary>Preferências locais do fluxo de venda no terminal.</summary>
public class SalesFlowPreferences
{
    /// <summary>
    /// Quando ativado, o terminal volta a exibir o seletor antigo ("produto ou combo") e os
    /// atalhos separados "Produtos" / "Combos". Útil caso o novo fluxo unificado apresente
    /// problema inesperado em algum ponto de venda.
    /// </summary>
    public bool UseLegacyFlow { get; set; } = false;
}
