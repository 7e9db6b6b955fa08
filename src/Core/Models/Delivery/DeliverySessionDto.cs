/*
 * Data for one delivery session: its store, cash register and optional terminal, who opened it and
 * when, close time, three heartbeat times, default fee and courier payout, open and accepting
 * flags, pending order count and public menu slug.
 */
namespace Brilalin.LordaZo.Core.Models.Delivery;

public class DeliverySessionDto
{
    // Session.
    public Guid DeliverySessionId { get; set; }
    public Guid StoreId { get; set; }
    public Guid CashRegisterId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid OpenedByUserId { get; set; }
    public DateTime OpenedAt { get; set; }
    /// <summary>
    /// Nullable, and IsOpen is a separate settable flag that is not derived from this value.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public DateTime? LastHeartbeatAt { get; set; }
    public DateTime? LastTerminalHeartbeatAt { get; set; }
    public DateTime? LastManagerHeartbeatAt { get; set; }
    public decimal DefaultDeliveryFee { get; set; }
    public decimal DefaultCourierPayout { get; set; }
    public bool IsOpen { get; set; }
    public bool IsAcceptingOrders { get; set; }
    public int PendingOrderCount { get; set; }
    public string? PublicMenuSlug { get; set; }
}
