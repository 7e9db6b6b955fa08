/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.TableOrdering;

public partial class TableTabsView : UserControl
{
    public TableTabsView()
    {
        InitializeComponent();
    }
}
