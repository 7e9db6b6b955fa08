using System.Windows;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>Seletor de variante; o VariantPickerDialogViewModel fecha a janela.</summary>
public partial class VariantPickerDialog : Window
{
    public VariantPickerDialog()
    {
        InitializeComponent();
    }
}
