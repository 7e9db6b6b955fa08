namespace Brilalin.LordaZo.Core.Models.Exchanges;

/// <summary>Vale-troca consultado pelo código: saldo total e o que está livre de holds.</summary>
public class StoreCreditLookupDto
{
    public string Code { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    public decimal Available { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>Valor reservado do vale para uma venda.</summary>
public class StoreCreditHoldDto
{
    public Guid HoldId { get; set; }
    public string Code { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal AvailableAfter { get; set; }
    public DateTime? CreditExpiresAt { get; set; }
}
