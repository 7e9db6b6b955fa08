using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Features.CashRegister;

/// <summary>
/// Motivo de um movimento para a UI: um ponto de entrada ou saida, com o rotulo
/// que o operador le.
/// </summary>
public sealed record CashMovementReasonOption(CashMovementReason Reason, string Label);
