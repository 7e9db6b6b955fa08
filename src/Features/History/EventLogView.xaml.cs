/*
 * Code-behind for a view whose buttons only raise events: going back, printer setup and the admin
 * panel are carried out by whatever subscribes to NavigateBack, PrinterSetupClicked and
 * AdminPanelClicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.History;

public partial class EventLogView : UserControl
{
    public event EventHandler? NavigateBack;
    public event EventHandler? PrinterSetupClicked;
    public event EventHandler? AdminPanelClicked;

    public EventLogView()
    {
        InitializeComponent();
    }

    // ==================== HANDLERS ====================

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional invoke makes a click with no subscriber do nothing.
        NavigateBack?.Invoke(this, EventArgs.Empty);
    }

    private void PrinterSetupButton_Click(object sender, RoutedEventArgs e)
    {
        PrinterSetupClicked?.Invoke(this, EventArgs.Empty);
    }

    private void AdminPanelButton_Click(object sender, RoutedEventArgs e)
    {
        AdminPanelClicked?.Invoke(this, EventArgs.Empty);
    }
}
