/*
 * Mutable money figures and payment lines for a kitchen ticket. Payments starts as an empty list,
 * so code reading it needs no null check unless the list is replaced.
 */
namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Valores completos do pedido para a cozinha.
/// </summary>
public class KitchenTicketBill
{
    public decimal ItemsTotal { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Total is stored as given, not derived here from ItemsTotal, DeliveryFee and Discount.
    /// </summary>
    public decimal Total { get; set; }
    public List<KitchenTicketPayment> Payments { get; set; } = [];
}

public class KitchenTicketPayment
{
    public string Description { get; set; } = string.Empty;
    public bool IsCash { get; set; }
    public decimal Amount { get; set; }
    public bool IsPrepaid { get; set; }
    /// <summary>
    /// ChangeFor is nullable, so a missing value is distinct from zero; ChangeAmount defaults to 0.
    /// </summary>
    public decimal? ChangeFor { get; set; }
    public decimal ChangeAmount { get; set; }
}
