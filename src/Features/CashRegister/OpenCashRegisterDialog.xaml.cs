using System.Windows;
using System.Windows.Input;
using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Features.CashRegister;

public partial class OpenCashRegisterDialog : Window
{
    private readonly OpenCashRegisterViewModel _viewModel;

    public OpenCashRegisterDialog(OpenCashRegisterViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// async void so the window can await the load; any exception escaping
    /// LoadOpenCashRegistersAsync would be raised on the dispatcher, but that method catches its
    /// own failures.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadOpenCashRegistersAsync();
    }

    private async void JoinButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes only on success, so the operator can read ErrorMessage and retry
        // without reopening it.
        var success = await _viewModel.JoinCashRegister();
        if (success)
        {
            DialogResult = true;
            Close();
        }
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Enter runs the default button before the box loses focus: send the typed float first.
        InitialCashTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        var success = await _viewModel.OpenCashRegister();
        if (success)
        {
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Lets the caller tell a logout apart from a plain cancel, since both close with DialogResult
    /// false.
    /// </summary>
    public bool LogoutRequested { get; private set; }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Deseja sair e voltar para a tela de login?", "Sair", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        LogoutRequested = true;
        DialogResult = false;
        Close();
    }

    private void InitialCashTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only allow digits and the decimal separator of the culture the binding converts with
        var separator = ((FrameworkElement)sender).Language.GetEquivalentCulture().NumberFormat.NumberDecimalSeparator;
        var regex = new System.Text.RegularExpressions.Regex("^[0-9" + System.Text.RegularExpressions.Regex.Escape(separator) + "]+$");
        // This checks only the typed characters, so only that culture's decimal separator passes,
        // e.g. "12,50" or "12.50" depending on the culture.
        e.Handled = !regex.IsMatch(e.Text);
    }
}
