namespace Brilalin.LordaZo.Core.Variants;

using System.Globalization;
using Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Pure derivation of the variant picker's two selectors from a catalog product's axes and variants.
/// No storage, ordering or rendering concerns — the UI and the codebar flow both consume it.
/// </summary>
public static class VariantPicker
{
    private const string FallbackAxisName = "Opção";

    /// <summary>
    /// True when any variant carries a second-axis value. <paramref name="axes" /> may be empty even
    /// on a two-axis product, so the axes metadata alone understates the picker.
    /// </summary>
    public static bool HasSecondAxis(
        IReadOnlyList<ProductVariantAxisDto> axes,
        IReadOnlyList<ProductVariantDto> variants)
    {
        // Two declared axes are enough even before any variant has a second value.
        if ((axes?.Count ?? 0) >= 2)
        {
            return true;
        }

        // Checks every variant, inactive included, so one inactive two-axis variant still switches
        // on the second selector.
        return variants.Any(v => !string.IsNullOrWhiteSpace(v.Option2Value));
    }

    /// <summary>The axis name for the picker's 1st or 2nd selector, falling back to a generic label.</summary>
    public static string AxisName(IReadOnlyList<ProductVariantAxisDto> axes, int index)
    {
        // An index past the axis list yields the fallback label rather than throwing; a null axes
        // list yields it too.
        var name = axes is not null && index < axes.Count ? axes[index].Name : null;
        return string.IsNullOrWhiteSpace(name) ? FallbackAxisName : name.Trim();
    }

    /// <summary>
    /// Distinct first-axis options with summed stock, axis value list order first, then
    /// sort-order/value.
    /// </summary>
    public static IReadOnlyList<VariantOption> FirstAxisOptions(
        IReadOnlyList<ProductVariantAxisDto> axes,
        IReadOnlyList<ProductVariantDto> variants)
    {
        var active = variants.Where(v => v.IsActive).ToList();
        var twoAxes = HasSecondAxis(axes, variants);

        // First-axis ordering considers only active variants, so inactive ones never surface as
        // options or affect the SortOrder tie-break.
        return OrderValues(active.Select(v => v.Option1Value), Values(axes, 0), active, v => v.Option1Value)
            .Select(value =>
            {
                var group = active.Where(v => v.Option1Value == value).ToList();
                // With two axes a first-axis value doesn't pin one variant, so no variant is
                // attached; the lowest SortOrder variant stands in only for single-axis products.
                var only = twoAxes ? null : group.OrderBy(v => v.SortOrder).First();
                return new VariantOption(value, SumStock(group), only);
            })
            .ToList();
    }

    /// <summary>Distinct second-axis options among variants sharing <paramref name="firstValue" />, in the same order.</summary>
    public static IReadOnlyList<VariantOption> SecondAxisOptions(
        IReadOnlyList<ProductVariantAxisDto> axes,
        IReadOnlyList<ProductVariantDto> variants,
        string firstValue)
    {
        var matching = variants
            .Where(v => v.IsActive
                        && v.Option1Value == firstValue
                        && !string.IsNullOrWhiteSpace(v.Option2Value))
            .ToList();

        return OrderValues(matching.Select(v => v.Option2Value), Values(axes, 1), matching, v => v.Option2Value)
            .Select(value =>
            {
                // Several active variants can share a pair; the lowest SortOrder one supplies both
                // the stock and the attached variant, so stock is not summed here.
                var variant = matching.Where(v => v.Option2Value == value).OrderBy(v => v.SortOrder).First();
                return new VariantOption(value, variant.StockQuantity, variant);
            })
            .ToList();
    }

    /// <summary>
    /// The concrete active variant for a completed selection, or null while unresolved.
    /// Lowest <see cref="ProductVariantDto.SortOrder" /> wins for a duplicated pair. First-axis-only
    /// products compare <paramref name="secondValue" /> against each variant's, which is null there.
    /// </summary>
    public static ProductVariantDto? Resolve(
        IReadOnlyList<ProductVariantDto> variants,
        string firstValue,
        string? secondValue) =>
        variants
            .Where(v => v.IsActive
                        && v.Option1Value == firstValue
                        && (string.IsNullOrWhiteSpace(v.Option2Value)
                            ? string.IsNullOrWhiteSpace(secondValue)
                            : v.Option2Value == secondValue))
            .OrderBy(v => v.SortOrder)
            .FirstOrDefault();

    /// <summary>
    /// Matches by id alone, with no IsActive check, so a scanned inactive variant still resolves.
    /// </summary>
    public static ProductVariantDto? ResolveScan(IReadOnlyList<ProductVariantDto> variants, Guid variantId) =>
        variants.FirstOrDefault(v => v.Id == variantId);

    /// <summary>
    /// "N em estoque" when the variant has positive stock, "Sem estoque" for zero or negative; null when it
    /// doesn't track inventory. pt-BR decimal comma.
    /// </summary>
    public static string? StockLabel(decimal? stock) =>
        stock is null
            ? null
            : stock.Value <= 0m
                ? "Sem estoque"
                : $"{stock.Value.ToString("0.###", CultureInfo.GetCultureInfo("pt-BR"))} em estoque";

    /// <summary>
    /// Null here means no declared order, so OrderValues sorts only by SortOrder and value.
    /// </summary>
    private static List<string>? Values(IReadOnlyList<ProductVariantAxisDto> axes, int index) =>
        axes is not null && index < axes.Count ? axes[index].Values : null;

    /// <summary>Null when any variant lacks a stock quantity — "unlimited" must not render as a total.</summary>
    private static decimal? SumStock(IReadOnlyCollection<ProductVariantDto> variants) =>
        variants.Any(v => v.StockQuantity is null) ? null : variants.Sum(v => v.StockQuantity!.Value);

    /// <summary>Axis value list order first, then first variant <see cref="ProductVariantDto.SortOrder" />, then value.</summary>
    private static IEnumerable<string> OrderValues(
        IEnumerable<string> present,
        List<string>? axisValues,
        IReadOnlyCollection<ProductVariantDto> variants,
        Func<ProductVariantDto, string> valueOf)
    {
        // Blank values are dropped before ordering; duplicates compare ordinally, so "M" and "m"
        // stay separate options.
        var distinct = present.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal).ToList();
        var axisOrder = axisValues ?? [];

        return distinct
            .OrderBy(value =>
            {
                var index = axisOrder.IndexOf(value);
                // Values absent from the axis list sort after every listed value, then fall back
                // to their lowest variant SortOrder and finally ordinal text.
                return index >= 0 ? index : int.MaxValue;
            })
            .ThenBy(value => variants.Where(v => valueOf(v) == value).Min(v => v.SortOrder))
            .ThenBy(v => v, StringComparer.Ordinal);
    }
}
