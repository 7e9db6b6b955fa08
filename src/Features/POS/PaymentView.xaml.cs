/*
 * A WPF user control whose back and close buttons both raise NavigateBack, leaving the subscribing
 * host to decide where to go.
 */
using System;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.POS;

public partial class PaymentView : UserControl
{
    public event EventHandler? NavigateBack;

    public PaymentView()
    {
        InitializeComponent();
    }

    private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no subscriber, the null-conditional call does nothing and the click is ignored.
        NavigateBack?.Invoke(this, EventArgs.Empty);
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Close sends the same event as Back, so subscribers cannot tell the two buttons apart.
        NavigateBack?.Invoke(this, EventArgs.Empty);
    }
}
