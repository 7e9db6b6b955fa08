using System.Windows.Controls;

namespace Brilalin.LordaZo.Shared.Controls;

/// <summary>
/// Conteúdo do overlay de progresso da sincronização.
/// Sem lógica própria.
/// </summary>
public partial class SyncProgressOverlay : UserControl
{
    /// <summary>
    /// Only loads the XAML content.
    /// </summary>
    public SyncProgressOverlay()
    {
        InitializeComponent();
    }
}
