namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Dados para impressão do comprovante de cozinha.
/// </summary>
public class KitchenTicketData
{
    public string StoreName { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    /// <summary>
    /// Null and empty are both possible; printers decide whether to show the section.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Label da origem do pedido ("Comanda", "Mesa", "Balcão").
    /// </summary>
    public string? OriginLabel { get; set; }
    /// <summary>
    /// Items print in list order; this class does not sort them.
    /// </summary>
    public List<KitchenTicketItem> Items { get; set; } = new();

    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }

    /// <summary>
    /// Dados de fechamento da comanda (subtotal / desconto / total / pagamentos /
    /// troco). Null no ticket normal de pedido aberto.
    /// </summary>
    public KitchenTicketBill? Bill { get; set; }
}
