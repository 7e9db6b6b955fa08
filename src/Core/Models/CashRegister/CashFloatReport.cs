namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// The cash-float chain of a shift: what was open with, how it moved, what should be left, what was declared.
/// Built locally from the opening float plus the shift's movements and reconciled with the server's figures
/// when it sends them.
/// </summary>
/// <param name="Opening">Cash float counted at open, or <see langword="null"/> when it is not known.</param>
public sealed record CashFloatReport(
    decimal? Opening,
    CashMovementSummary Movements,
    decimal? Expected,
    decimal? Declared,
    decimal? Difference)
{
    public bool HasOpening => Opening is not null;

    public bool HasExpected => Expected is not null;

    public bool IsDeclared => Declared is not null;

    public bool HasDifference => Difference is not null;

    /// <summary>
    /// The local computation. Without an opening float, “Expected” and the difference stay
    /// <see langword="null"/>.
    /// </summary>
    public static CashFloatReport ComputeLocally(decimal? opening, CashMovementSummary movements, decimal? declared)
    {
        // Withdrawals take cash out and top-ups put it in: opening 100.00, withdrawals 30.00,
        // top-ups 10.00 give an expected 80.00.
        decimal? expected = opening is { } known
            ? known - movements.WithdrawalTotal + movements.SupplyTotal
            : null;

        return new CashFloatReport(opening, movements, expected, declared, DifferenceOf(declared, expected));
    }

    /// <summary>
    /// The server's word wins; anything it did not send keeps the locally computed value.
    /// </summary>
    public static CashFloatReport FromServer(
        CloseCashRegisterResponse response,
        decimal? opening,
        CashMovementSummary movements,
        decimal? declared)
    {
        var local = ComputeLocally(opening, movements, declared);

        decimal? expected = response.ExpectedClosingFloat ?? local.Expected;
        // The server's closing float replaces the declared amount, and the difference below is
        // taken against this value.
        decimal? counted = response.ClosingFloat ?? declared;

        return new CashFloatReport(
            opening,
            movements,
            expected,
            counted,
            Difference: response.ClosingFloatDifference ?? DifferenceOf(counted, expected));
    }

    private static decimal? DifferenceOf(decimal? declared, decimal? expected)
    {
        // Positive means more cash was declared than expected: declared 82.50 against expected
        // 80.00 gives 2.50. Either side unknown gives null.
        return declared is { } counted && expected is { } target ? counted - target : null;
    }
}
