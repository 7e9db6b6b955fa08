using System.Windows;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>Assistente antigo, um passo por vez; o LegacyProductWizardDialogViewModel fecha a janela.</summary>
public partial class LegacyProductWizardDialog : Window
{
    public LegacyProductWizardDialog()
    {
        InitializeComponent();
    }
}
