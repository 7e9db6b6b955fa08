/*
 * A user control whose back button only raises BackRequested, leaving navigation to whatever
 * handler the host attaches; with no handler the click does nothing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.History;

public partial class DeliverySalesHistoryView : UserControl
{
    public event EventHandler? BackRequested;

    public DeliverySalesHistoryView()
    {
        InitializeComponent();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
