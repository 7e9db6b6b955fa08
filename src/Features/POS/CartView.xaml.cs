/*
 * Code-behind for the cart control; it only loads its XAML layout.
 */
using System.Windows.Controls;
using Brilalin.LordaZo.Features.POS;
namespace Brilalin.LordaZo.Features.POS;

public partial class CartView : UserControl
{
    public CartView()
    {
        InitializeComponent();
    }
}
