using System.Windows;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.CashRegister;

/// <summary>
/// Pequena janela que pede o valor e o motivo de um movimento de caixa (suprimento
/// ou sangria). Fecha com <see cref="DialogResult"/> = true quando um movimento foi
/// registrado; com false se o operador desistiu.
/// </summary>
public partial class CashMovementDialog : Window
{
    private readonly CashMovementViewModel _viewModel;

    public CashMovementDialog(CashMovementViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Teclas do teclado físico e bipagem (scanner USB, digitado no teclado)
        // alimentam o valor. Um Window só vê essa entrada no preview (túnel) —
        // roteados de baixo para cima, os controles da janela a engoliriam antes.
        PreviewTextInput += OnPreviewTextInput;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes only when the view model reports that the movement was recorded; on
        // false it stays open so the operator can correct the entry.
        if (await _viewModel.Confirm())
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

    // Com o campo de observação focado, as teclas são texto do operador e não
    // deslizam para o valor.
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (NoteBox.IsKeyboardFocusWithin)
        {
            return;
        }

        // Only single digit characters are consumed; other text, including separators, passes
        // through to the focused control.
        if (e.Text.Length == 1 && char.IsDigit(e.Text[0]))
        {
            _viewModel.AddDigitCommand.Execute(e.Text);
            e.Handled = true;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (NoteBox.IsKeyboardFocusWithin)
        {
            return;
        }

        // Backspace arrives as a key rather than as text input, so it is handled here and not in
        // OnPreviewTextInput.
        if (e.Key == Key.Back)
        {
            _viewModel.BackspaceCommand.Execute(null);
            e.Handled = true;
        }
    }
}
