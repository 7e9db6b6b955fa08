/*
 * Carries one payment of a sale, with Currency defaulting to BRL and an optional link to a
 * configured payment method.
 */
namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class PaymentData
{
    public Guid? PaymentMethodId { get; set; }
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "BRL";
    public string? TransactionId { get; set; }
    /// <summary>Só no pagamento com vale-troca: o hold reservado para esta venda.</summary>
    public StoreCreditPaymentData? StoreCredit { get; set; }
}

public class StoreCreditPaymentData
{
    /// <summary>
    /// The same HoldId and Code pair that StoreCreditHoldDto carries.
    /// </summary>
    public Guid HoldId { get; set; }
    public string Code { get; set; } = string.Empty;
}
