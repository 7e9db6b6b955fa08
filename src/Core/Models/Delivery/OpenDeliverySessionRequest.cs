/*
 * Request body: the cash register and default delivery fee for opening a session.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class OpenDeliverySessionRequest
{
    public Guid CashRegisterId { get; set; }
    public decimal DefaultDeliveryFee { get; set; }
}
