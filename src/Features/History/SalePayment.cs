/*
 * One payment on a sale, with an optional store credit code.
 */
namespace Brilalin.LordaZo.Features.History;

public class SalePayment
{
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? StoreCreditCode { get; set; }
}
