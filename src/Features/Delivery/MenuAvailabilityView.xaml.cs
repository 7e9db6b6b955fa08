using System.Windows;
using System.Windows.Controls;
using Brilalin.LordaZo.Core.Delivery;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Tela de disponibilidade do cardápio — o gerente marca produtos e
/// adicionais como esgotado. Ao abrir, o foco vai para a busca.
/// </summary>
public partial class MenuAvailabilityView : UserControl
{
    public MenuAvailabilityView()
    {
        InitializeComponent();
        // Focus is deferred to Loaded because the search box cannot take focus before it is in the
        // visual tree.
        Loaded += (_, _) => SearchBox.Focus();
    }
}
