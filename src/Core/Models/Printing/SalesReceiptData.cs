/*
 * Mutable header, item, payment and total data for a non-fiscal receipt. Both lists and the
 * required strings start empty, not null, while Cnpj, IE and Address may be null.
 */
namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Dados de cabeçalho exibidos em um cupom de venda (não fiscal).
/// </summary>
public class SalesReceiptData
{
    public string StoreName { get; set; } = string.Empty;
    public string? Cnpj { get; set; }
    public string? IE { get; set; }
    public string? Address { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public List<SalesReceiptItem> Items { get; set; } = [];
    public List<SalesReceiptPayment> Payments { get; set; } = [];
    public decimal SubTotal { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal DeliveryFee { get; set; }
    /// <summary>
    /// Total is stored as given; nothing in this class derives it from SubTotal, TotalDiscount and
    /// DeliveryFee.
    /// </summary>
    public decimal Total { get; set; }
}

public class SalesReceiptItem
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? VariationText { get; set; }
    /// <summary>
    /// A null Addons list is distinct from an empty one.
    /// </summary>
    public List<string>? Addons { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// TotalPrice is stored separately and is not computed here from UnitPrice and Quantity.
    /// </summary>
    public decimal TotalPrice { get; set; }
}

public class SalesReceiptPayment
{
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// All three store-credit fields are nullable and start as null, so a payment can leave them
    /// unset.
    /// </summary>
    public string? StoreCreditCode { get; set; }
    public decimal? StoreCreditBalanceAfter { get; set; }
    public DateTime? StoreCreditExpiresAt { get; set; }
}
