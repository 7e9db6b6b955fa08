namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Linha de item do pedido exibida em um ticket de cozinha.
/// </summary>
public class KitchenTicketItem
{
    public int Quantity { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? VariationText { get; set; }
    /// <summary>
    /// A null list and an empty list both mean there is nothing to print. Code that reads these
    /// lists must handle null.
    /// </summary>
    public List<string>? Addons { get; set; }

    /// <summary>
    /// Itens escolhidos em um combo (ex.: "1 × Coca Cola"). Quando combos vêm dentro de um pedido, é assim que descrevemos os components.
    /// </summary>
    public List<string>? ComboComponents { get; set; }

    public string? Note { get; set; }
    /// <summary>
    /// A null LineTotal means the kitchen ticket shows no price for this line.
    /// </summary>
    public decimal? LineTotal { get; set; }

    /// <summary>
    /// Linhas opcionais de detalhe exibidas logo abaixo do item, com indentação maior.
    /// </summary>
    public List<string>? DetailLines { get; set; }
}
