/*
 * Code-behind for the kitchen display view; it only loads the markup-defined content.
 */
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.Kitchen;

public partial class KitchenDisplayView : UserControl
{
    public KitchenDisplayView()
    {
        InitializeComponent();
    }
}
