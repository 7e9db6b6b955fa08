/*
 * Lays out children in a grid of equal-width columns, fills it row by row, and sizes each row to
 * its tallest child. The column count comes from the available width, MinItemWidth and Gap.
 * Measure and arrange recompute the same column count and row heights, and arrange reuses the
 * DesiredSize values from the last measure pass. Changing either property triggers a new measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Shared.Controls;

/// <summary>
/// Panel que organiza filhos em uma grade responsiva: calcula a quantidade de colunas a
/// partir da largura disponível e do tamanho mínimo dos item, e distribui os filhos
/// linha por linha.
/// </summary>
public class ResponsiveGridPanel : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(ResponsiveGridPanel),
            new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(ResponsiveGridPanel),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// For example, width 650, MinItemWidth 200 and Gap 12 give (662 / 212) truncated to 3 columns.
    /// The count is clamped to 1 when even one item does not fit.
    /// </summary>
    private int ColumnCount(double containerWidth) =>
        Math.Max(1, (int)((containerWidth + Gap) / (MinItemWidth + Gap)));

    /// <summary>
    /// With the numbers above, (650 - 2 * 12) / 3 gives about 208.7, so items widen to use the
    /// leftover space.
    /// </summary>
    private double ItemWidth(double containerWidth, int columns) =>
        (containerWidth - (columns - 1) * Gap) / columns;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
            return new Size(availableSize.Width, 0);

        var columns = ColumnCount(availableSize.Width);
        var itemWidth = ItemWidth(availableSize.Width, columns);
        // This is ceiling division: 7 children in 3 columns give 6 / 3 + 1 = 3 rows.
        var rows = (Children.Count - 1) / columns + 1;
        var rowHeights = new double[rows];

        for (int i = 0; i < Children.Count; i++)
        {
            // Infinite height lets each child report its natural height at the fixed column width.
            Children[i].Measure(new Size(itemWidth, double.PositiveInfinity));
            rowHeights[i / columns] = Math.Max(
                rowHeights[i / columns], Children[i].DesiredSize.Height);
        }

        var totalHeight = 0.0;
        for (int r = 0; r < rows; r++)
            totalHeight += rowHeights[r] + (r < rows - 1 ? Gap : 0);

        return new Size(availableSize.Width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0)
            return finalSize;

        var columns = ColumnCount(finalSize.Width);
        var itemWidth = ItemWidth(finalSize.Width, columns);
        var rows = (Children.Count - 1) / columns + 1;
        var rowHeights = new double[rows];

        // Row heights are rebuilt from DesiredSize without measuring the children again.
        for (int i = 0; i < Children.Count; i++)
            rowHeights[i / columns] = Math.Max(
                rowHeights[i / columns], Children[i].DesiredSize.Height);

        // Linha r começa em rowTop[r] = soma de (rowHeights + Gap) das linhas acima.
        var rowTop = new double[rows];
        for (int r = 1; r < rows; r++)
            rowTop[r] = rowTop[r - 1] + rowHeights[r - 1] + Gap;

        for (int i = 0; i < Children.Count; i++)
        {
            var col = i % columns;
            var row = i / columns;
            // Each child is stretched to its row's full height, so shorter items in the row fill
            // it.
            Children[i].Arrange(new Rect(
                col * (itemWidth + Gap), rowTop[row], itemWidth, rowHeights[row]));
        }

        return finalSize;
    }
}
