/*
 * Code-behind for the printer setup screen: it only initializes the XAML components and raises
 * NavigateBack when the back button is clicked, leaving navigation to the subscriber.
 */
using System.Windows;
using System.Windows.Controls;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.Settings;

/// <summary>
/// Tela de configuração da impressora.
/// </summary>
public partial class PrinterSetupView : UserControl
{
    public event EventHandler? NavigateBack;

    public PrinterSetupView()
    {
        InitializeComponent();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateBack?.Invoke(this, EventArgs.Empty);
    }
}
