/*
 * Represents one selectable recipe variation, or a virtual base entry that stands for the recipe
 * itself, together with its display values and final price. The owner supplies a callback that
 * runs whenever an item becomes selected. The base entry holds no variation object, so every
 * variation-dependent property checks IsBaseProduct before reading it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Features.POS;

public partial class VariationItemViewModel : ObservableObject
{
    public RecipeVariationDto Variation { get; }
    private readonly Action<VariationItemViewModel> _selectAction;
    private readonly string _baseName = "Padrão";

    [ObservableProperty]
    private bool _isSelected;

    // Indica se representa a própria receita base (variação virtual)
    public bool IsBaseProduct { get; }

    public string VariationValue => IsBaseProduct ? _baseName : Variation.VariationValue;

    public string DisplayText => IsBaseProduct ? string.Empty : Variation.DisplayText;

    public decimal PriceAdjustment => IsBaseProduct ? 0 : Variation.PriceAdjustment;

    public decimal Price { get; }

    public VariationItemViewModel(RecipeVariationDto variation, Action<VariationItemViewModel> selectAction, decimal basePrice)
    {
        Variation = variation;
        _selectAction = selectAction;
        // Price is computed once here; for example, a base of 20.00 with an adjustment of 3.50
        // gives 23.50.
        Price = basePrice + variation.PriceAdjustment;
    }

    // Construtor para variação virtual (base)
    public VariationItemViewModel(Action<VariationItemViewModel> selectAction, decimal basePrice, string? baseName = null)
    {
        IsBaseProduct = true;
        _baseName = string.IsNullOrWhiteSpace(baseName) ? "Padrão" : baseName;
        Variation = null!; // não aplicável
        _selectAction = selectAction;
        Price = basePrice;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        if (value)
        {
            // Only a change to true calls back, so deselecting notifies nobody, and the generated
            // setter skips this when the value is unchanged.
            _selectAction.Invoke(this);
        }
    }
}
