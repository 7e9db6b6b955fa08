namespace Brilalin.LordaZo.Core.Models.Exchanges;

/// <summary>
/// Uso de saldo interno aprovado/capturado para uma venda.
/// </summary>
public sealed record StoreCreditUse(
    Guid HoldId,
    string Code,
    decimal Amount,
    decimal BalanceAfter,
    DateTime? CreditExpiresAt);
