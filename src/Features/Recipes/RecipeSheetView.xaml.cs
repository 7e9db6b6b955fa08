using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.Recipes;

/// <summary>A folha da ficha técnica. Renderiza a partir do
/// <see cref="Core.Models.Recipes.RecipeDetailDto"/> settado no DataContext.</summary>
public partial class RecipeSheetView : UserControl
{
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(
        nameof(IsCompact),
        typeof(bool),
        typeof(RecipeSheetView),
        new PropertyMetadata(false));

    /// <summary>
    /// Compact layout is off until the owning dialog sets IsCompact.
    /// </summary>
    public RecipeSheetView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This plain dependency property has no change callback, so the sheet reacts to it only
    /// through bindings.
    /// </summary>
    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }
}
