using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Shared.Controls;

/// <summary>
/// Decorator que mede seu filho com a constraint recebida e reporta
/// largura zero ao pai na passagem de Measure. Usado em <c>ItemsControl</c> para
/// conter um filho cujo tamanho intrínseco cresceria com o container sem âncora.
///
/// <para>
/// O conteúdo é preenchido — apenas o sizing interno do <c>ItemsControl</c> se
/// torna independente da largura do conteúdo. Alturas continuam variáveis com o
/// conteúdo.
/// </para>
/// </summary>
public sealed class WidthNeutralDecorator : Decorator
{
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null)
            return default;

        Child.Measure(constraint);
        // Reporting zero width keeps the content's width out of the parent's size calculation,
        // while height still follows the child.
        return new Size(0, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child is null)
            return arrangeSize;

        // The child is arranged at the full width the parent gives, not at its measured width.
        Child.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }
}
