/*
 * Payment method snapshot from SyncUpdatesResponse.PaymentMethods, scoped to a store and
 * optionally one terminal; Type stays a raw int, Fee a decimal, with separate IsSystem and
 * IsActive flags.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public class PaymentMethodUpdateDto
{
    public Guid PaymentMethodId { get; set; }
    public Guid StoreId { get; set; }
    public Guid? PosTerminalId { get; set; }
    public int Type { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string? Acquirer { get; set; }
    public decimal Fee { get; set; }
    public int ReceiveDays { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; }
    public DateTime UpdatedAt { get; set; }
}
