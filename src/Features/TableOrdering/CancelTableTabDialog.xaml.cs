using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.TableOrdering;

/// <summary>
/// Coleta o motivo OBRIGATÓRIO de um cancelamento de mesa — o espelho do
/// <c>VoidReasonDialog</c> do web-pos. Comanda FECHADA (auditada) ou ABERTA
/// (efêmera, sem trilha no servidor — o mesmo aviso).
/// </summary>
public partial class CancelTableTabDialog
{
    /// <summary>
    /// The limits apply to the trimmed text.
    /// </summary>
    public const int MinReasonLength = 3;
    public const int MaxReasonLength = 300;

    /// <summary>
    /// Set only when the user confirms; on Back it stays an empty string.
    /// </summary>
    public string Reason { get; private set; } = string.Empty;

    public CancelTableTabDialog(int tableNumber)
    {
        InitializeComponent();
        TitleText.Text = $"Cancelar a conta da Mesa {tableNumber}?";
        ReasonBox.Focus();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var trimmed = ReasonBox.Text.Trim();
        if (trimmed.Length < MinReasonLength)
        {
            ErrorText.Text = $"Informe um motivo com pelo menos {MinReasonLength} caracteres.";
            ReasonBox.Focus();
            return;
        }

        // Text longer than the limit is cut to 300 characters rather than rejected.
        Reason = trimmed.Length > MaxReasonLength ? trimmed[..MaxReasonLength] : trimmed;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Back is also the IsCancel button, so Esc closes the dialog the same way.
        DialogResult = false;
        Close();
    }
}
