namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// The reasons a cash movement may carry — and the rules tying them to the type of a movement.
/// </summary>
public static class CashMovementRules
{
    /// <summary>
    /// The longest observation a movement may carry.
    /// </summary>
    public const int MaxNoteLength = 200;

    /// <summary>
    /// The event name for a recorded cash movement.
    /// </summary>
    public const string EventType = "CashMovementRecorded";

    private static readonly CashMovementReason[] WithdrawalReasons =
    [
        CashMovementReason.StockPurchase,
        CashMovementReason.OwnerWithdrawal,
        CashMovementReason.SafeDeposit,
        CashMovementReason.ExpensePayment,
        CashMovementReason.WithdrawalOther,
    ];

    private static readonly CashMovementReason[] SupplyReasons =
    [
        CashMovementReason.ChangeFund,
        CashMovementReason.PurchaseChange,
        CashMovementReason.SupplyOther,
    ];

    public static IReadOnlyList<CashMovementReason> ReasonsFor(CashMovementType type) =>
        type == CashMovementType.Withdrawal ? WithdrawalReasons : SupplyReasons;

    public static bool IsValidFor(this CashMovementReason reason, CashMovementType type) =>
        ReasonsFor(type).Contains(reason);

    /// <summary>
    /// Expense payments and the catch-all reasons go with an observation rather than standing alone.
    /// </summary>
    public static bool RequiresNote(this CashMovementReason reason) =>
        reason is CashMovementReason.ExpensePayment or CashMovementReason.WithdrawalOther or CashMovementReason.SupplyOther;

    public static string Label(this CashMovementType type) =>
        type == CashMovementType.Withdrawal ? "Sangria" : "Suprimento";

    /// <summary>
    /// CustomerRefund has a label but is in neither reason list, so Validate rejects it for both
    /// types.
    /// </summary>
    public static string Label(this CashMovementReason reason) => reason switch
    {
        CashMovementReason.StockPurchase => "Compra de estoque",
        CashMovementReason.OwnerWithdrawal => "Retirada do dono",
        CashMovementReason.SafeDeposit => "Depósito / cofre",
        CashMovementReason.ExpensePayment => "Pagamento de despesa",
        CashMovementReason.ChangeFund => "Reforço do fundo de caixa",
        CashMovementReason.PurchaseChange => "Troco de compra",
        CashMovementReason.CustomerRefund => "Reembolso de troca",
        CashMovementReason.WithdrawalOther or CashMovementReason.SupplyOther => "Outros",
        _ => reason.ToString(),
    };

    /// <summary>
    /// Labels a movement type given by its enum name; an unknown name is shown as it came.
    /// </summary>
    public static string TypeLabel(string typeName)
        => System.Enum.TryParse<CashMovementType>(typeName, ignoreCase: true, out var type)
            ? type.Label()
            : typeName ?? string.Empty;

    /// <summary>
    /// As with TypeLabel, an unknown name is shown as given and null becomes an empty string.
    /// </summary>
    public static string ReasonLabel(string reasonName)
        => System.Enum.TryParse<CashMovementReason>(reasonName, ignoreCase: true, out var reason)
            ? reason.Label()
            : reasonName ?? string.Empty;

    public static string? NormalizeNote(string? note)
    {
        // A blank or whitespace-only note counts as no note, so it cannot satisfy a reason that
        // requires one.
        return string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }

    /// <summary>
    /// The reason for the rejection, or <see langword="null"/> when the movement may be recorded.
    /// </summary>
    public static string? Validate(CashMovementType type, CashMovementReason? reason, decimal amount, string? note)
    {
        if (amount <= 0)
        {
            return "Informe um valor maior que zero.";
        }

        // Rejects amounts with more than two decimal places: 10.005 rounds to 10.00 or 10.01 and
        // so fails, while 10.50 passes.
        if (decimal.Round(amount, 2) != amount)
        {
            return "O valor aceita no máximo duas casas decimais.";
        }

        if (reason is null)
        {
            return "Escolha o motivo.";
        }

        // Keeps withdrawal reasons off top-ups and the other way round.
        if (!reason.Value.IsValidFor(type))
        {
            return $"Motivo inválido para {type.Label().ToLowerInvariant()}.";
        }

        // The note is trimmed before the length check, so surrounding spaces do not count toward
        // the 200 characters.
        var normalized = NormalizeNote(note);

        if (reason.Value.RequiresNote() && normalized is null)
        {
            return "Descreva o motivo na observação.";
        }

        // Exactly 200 characters after trimming is accepted; 201 is rejected.
        return normalized is not null && normalized.Length > MaxNoteLength
            ? $"A observação aceita no máximo {MaxNoteLength} caracteres."
            : null;
    }
}

/// <summary>
/// Records a piece of cash leaving or entering the drawer that is not a sale.
/// </summary>
public record CashMovementRequest(
    CashMovementType Type,
    CashMovementReason Reason,
    decimal Amount,
    string? Note,
    string? LeaderPin = null);

public record RecordedCashMovement(
    Guid Id,
    Guid CashRegisterId,
    Guid? PosTerminalId,
    CashMovementType Type,
    CashMovementReason Reason,
    decimal Amount,
    string? Note,
    bool AuthorizedByLeaderPin,
    DateTime OccurredAtUtc);

public class CashMovementResponse
{
    public Guid Id { get; set; }

    public Guid CashRegisterId { get; set; }

    public Guid? PosTerminalId { get; set; }

    public string Type { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string? Note { get; set; }

    public string? PerformedByName { get; set; }

    public bool AuthorizedByLeaderPin { get; set; }

    public DateTime OccurredAt { get; set; }

    public DateTime? VoidedAt { get; set; }
}
