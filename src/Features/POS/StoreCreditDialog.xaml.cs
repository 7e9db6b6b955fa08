using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>
/// <para>
/// Popup de consulta e uso de vale-troca (crédito em loja) no PDV. O código
/// digitado é buscado com <c>Enter</c> (ou o comando de consulta).
/// </para>
/// <para>
/// O resultado do uso é lido de
/// <see cref="StoreCreditDialogViewModel.Result"/>; o diálogo retorna
/// <c>true</c> apenas quando o uso foi aplicado.
/// </para>
/// </summary>
public partial class StoreCreditDialog : Window
{
    private readonly StoreCreditDialogViewModel _viewModel;

    public StoreCreditDialog(StoreCreditDialogViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.CloseRequested += OnCloseRequested;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Loaded += (_, _) => CodeBox.Focus();
        // Detaches from the view model when the window closes. The view model may outlive the
        // window, and a held handler would keep this window alive.
        Closed += (_, _) =>
        {
            viewModel.CloseRequested -= OnCloseRequested;
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        };
    }

    /// <summary>
    /// Setting DialogResult closes a modal window, so ShowDialog returns true only when the use was
    /// applied.
    /// </summary>
    private void OnCloseRequested(object? sender, bool applied)
    {
        DialogResult = applied;
        Close();
    }

    /// <summary>
    /// Move o foco para o campo de valor assim que o vale é encontrado, para
    /// que o digitador só precise informar quanto usar.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StoreCreditDialogViewModel.HasCredit)
            && _viewModel.HasCredit)
        {
            // Focus is deferred through the dispatcher because HasCredit changes before the
            // binding shows the amount panel. A collapsed TextBox would not take focus.
            Dispatcher.BeginInvoke(() =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            });
        }
    }

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // The key is marked handled before CanExecute is checked, so Enter never falls through to
        // default buttons, even while a lookup is running.
        e.Handled = true;
        if (_viewModel.LookupCommand.CanExecute(null))
        {
            _viewModel.LookupCommand.Execute(null);
        }
    }

    private void AmountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        if (_viewModel.ApplyCommand.CanExecute(null))
        {
            _viewModel.ApplyCommand.Execute(null);
        }
    }
}
