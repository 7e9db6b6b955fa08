/*
 * Code-behind for the delivery queue view; it only builds its XAML content.
 */
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.Delivery;

public partial class DeliveryQueueView : UserControl
{
    public DeliveryQueueView()
    {
        InitializeComponent();
    }
}
