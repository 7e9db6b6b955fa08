namespace Brilalin.LordaZo.Features.Navigation;

/// <summary>
/// Seções do menu lateral, usadas para drill-down de navegação.
/// </summary>
public enum SideMenuSection
{
    /// <summary>
    /// Other groups screens with no section of their own.
    /// </summary>
    Sales,        // Venda
    SalesHistory, // Histórico de Vendas
    RecipeBook,   // Livro de Receitas
    DeliveryQueue, // Fila de Entregas
    TableTabs,    // Comandas de Mesa
    KitchenDisplay, // KDS (Kitchen Display)
    LeaderArea,   // Área do Líder
    Other
}
