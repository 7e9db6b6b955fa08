namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <param name="ClosingFloat">Valor operacional de troco/fundo que deve permanecer ao adiar a sangria.</param>
public record CloseCashRegisterRequest(
    List<PaymentMethodCount> PaymentCounts,
    Guid? PosTerminalId = null,
    Guid? CloseId = null,
    string? LeaderPin = null,
    decimal? ClosingFloat = null);

/// <summary>
/// Same optional fields as the request minus payment counts, with CloseId required here instead of
/// nullable.
/// </summary>
public record CloseCashRegisterOptions(
    Guid CloseId,
    string? LeaderPin = null,
    decimal? ClosingFloat = null);
