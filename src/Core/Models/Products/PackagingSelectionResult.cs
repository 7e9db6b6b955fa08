/*
 * Carries the packaging choices from a picker and whether they were confirmed; CreateCancelled
 * yields an empty list, so its total is 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>Resultado do modal de embalagens.</summary>
public class PackagingSelectionResult
{
    public List<ProductPackagingDto> SelectedPackagings { get; set; } = new();
    public bool IsConfirmed { get; set; }

    /// <summary>
    /// Adds each charge once, with no quantity factor.
    /// </summary>
    public decimal TotalCharge => SelectedPackagings.Sum(p => p.ChargeAmount);

    public static PackagingSelectionResult CreateConfirmed(List<ProductPackagingDto> selected)
        => new() { SelectedPackagings = selected, IsConfirmed = true };

    public static PackagingSelectionResult CreateCancelled()
        => new() { SelectedPackagings = new List<ProductPackagingDto>(), IsConfirmed = false };
}
