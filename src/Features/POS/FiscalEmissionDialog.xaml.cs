/*
 * Asks whether to emit a fiscal document. Both buttons set DialogResult to true, so callers read
 * the choice from EmitFiscalDocument, not from DialogResult.
 */
using System.Windows;

namespace Brilalin.LordaZo.Features.POS;

public partial class FiscalEmissionDialog : Window
{
    public bool EmitFiscalDocument { get; private set; }

    public FiscalEmissionDialog()
    {
        InitializeComponent();
    }

    private void EmitButton_Click(object sender, RoutedEventArgs e)
    {
        EmitFiscalDocument = true;
        DialogResult = true;
        Close();
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        EmitFiscalDocument = false;
        DialogResult = true;
        Close();
    }
}
