/*
 * Leader area screen that does no work itself. Each button only raises an event, and the host that
 * subscribes decides what to do with it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.Admin;

public partial class LeaderAreaView : UserControl
{
    public LeaderAreaView()
    {
        InitializeComponent();
    }

    public event EventHandler? NavigateBack;
    public event EventHandler? PrinterSetupClicked;
    public event EventHandler? HardSyncClicked;

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscriber the null-conditional call skips the event, so the click does nothing.
        NavigateBack?.Invoke(this, EventArgs.Empty);
    }

    private void PrinterSetupButton_Click(object sender, RoutedEventArgs e)
    {
        PrinterSetupClicked?.Invoke(this, EventArgs.Empty);
    }

    private void HardSyncButton_Click(object sender, RoutedEventArgs e)
    {
        HardSyncClicked?.Invoke(this, EventArgs.Empty);
    }
}
