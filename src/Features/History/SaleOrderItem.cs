/*
 * One sold item line: base price plus variation adjustment, times quantity.
 */
namespace Brilalin.LordaZo.Features.History;

public class SaleOrderItem
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public string? VariationText { get; set; }
    public decimal VariationAdjustment { get; set; }
    public decimal EffectivePrice => UnitPrice + VariationAdjustment;
    public List<string> Addons { get; set; } = [];
    /// <summary>
    /// Unit 10.00, adjustment 2.50 and quantity 3 give 37.50; Addons are plain names and add
    /// nothing.
    /// </summary>
    public decimal Subtotal => EffectivePrice * Quantity;
}
