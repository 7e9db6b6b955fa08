namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Dados para impressão do relatório de fechamento de caixa (Z-report).
/// </summary>
public class CashRegisterReportData
{
    public string StoreName { get; set; } = string.Empty;
    public string CashRegisterId { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    /// <summary>
    /// One entry per payment line on the closing report; empty prints no breakdown.
    /// </summary>
    public List<CashRegisterReportEntry> Entries { get; set; } = new();

    /// <summary>Relatório de troco de início/restante/sangria. Pode ser null.</summary>
    public Models.CashRegister.CashFloatReport? CashFloat { get; set; }

    /// <summary>True quando o fechamento foi realizado offline.</summary>
    public bool IsOffline { get; set; }
}

public class CashRegisterReportEntry
{
    public string DisplayName { get; set; } = string.Empty;
    public decimal ExpectedAmount { get; set; }
    public decimal ActualAmount { get; set; }
    /// <summary>
    /// Stored as given, not computed from ExpectedAmount and ActualAmount, so the two can disagree
    /// if a caller sets them independently.
    /// </summary>
    public decimal Difference { get; set; }
}
