using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Dados do comprovante de movimento individual de caixa (sangria/reforço/ajuste/
/// troco de início/troco restante).
/// </summary>
public class CashMovementReceiptData
{
    public string StoreName { get; set; } = string.Empty;
    public string OperatorName { get; set; } = string.Empty;
    public CashMovementType Type { get; set; }
    public CashMovementReason Reason { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime OccurredAt { get; set; }
    /// <summary>
    /// Optional; null when the movement has no terminal attached.
    /// </summary>
    public string? TerminalId { get; set; }
    /// <summary>
    /// Records that the movement was approved by a leader PIN so the receipt can show it.
    /// </summary>
    public bool AuthorizedByLeaderPin { get; set; }
}
