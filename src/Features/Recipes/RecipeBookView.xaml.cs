/*
 * Recomputes IsCompact from the control's current width and height through ResponsiveBreakpoints
 * on every SizeChanged event, exposing the result as a dependency property that XAML can bind to
 * but only this class can set.
 */
using System.Windows;
using System.Windows.Controls;
using Brilalin.LordaZo.Shared.Helpers;

namespace Brilalin.LordaZo.Features.Recipes;

public partial class RecipeBookView : UserControl
{
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(RecipeBookView),
            new PropertyMetadata(false));

    public RecipeBookView()
    {
        InitializeComponent();
        // Until the first SizeChanged event fires, IsCompact keeps its registered default of
        // false.
        SizeChanged += (_, _) => UpdateIsCompact();
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    private void UpdateIsCompact()
    {
        IsCompact = ResponsiveBreakpoints.IsCompact(ActualWidth, ActualHeight);
    }
}
