/*
 * Request body for rejecting a customer order; the reason may be omitted.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class RejectCustomerOrderRequest
{
    public string? Reason { get; set; }
}
