/*
 * Modal dialog that collects why a sale is cancelled and whether its supplies go back to stock,
 * optionally showing a fiscal notice bordered in the error or warning brush. Confirm accepts only
 * a trimmed reason of at least three characters, copies it and the checkbox state into Reason and
 * ReturnToStock, and sets DialogResult to true; Cancel sets it to false. Callers read the two
 * properties after the dialog closes with true.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brilalin.LordaZo.Features.History;

public partial class CancelSaleDialog : Window
{
    private const int MinReasonLength = 3;

    public string Reason { get; private set; } = string.Empty;
    /// <summary>
    /// Stays true unless a confirmed close copies an unchecked box.
    /// </summary>
    public bool ReturnToStock { get; private set; } = true;

    public CancelSaleDialog(SaleCancellationNotice? fiscalNotice = null)
    {
        InitializeComponent();
        ShowFiscalNotice(fiscalNotice);
        // The hint changes only on later toggles; the constructor does not set it.
        ReturnToStockCheck.Checked += (_, _) => UpdateReturnToStockHint();
        ReturnToStockCheck.Unchecked += (_, _) => UpdateReturnToStockHint();
        ReasonBox.Focus();
    }

    private void ShowFiscalNotice(SaleCancellationNotice? notice)
    {
        if (notice == null)
        {
            return;
        }

        FiscalNoticeTitle.Text = notice.Title;
        FiscalNoticeDetail.Text = notice.Detail;
        FiscalNoticeBorder.BorderBrush =
            (Brush)FindResource(notice.IsDanger ? "ErrorBrush" : "WarningBrush");
        FiscalNoticeBorder.Visibility = Visibility.Visible;
    }

    private void UpdateReturnToStockHint()
    {
        ReturnToStockHint.Text = ReturnToStockCheck.IsChecked == true
            ? "Os insumos voltam ao estoque (venda apenas anulada)."
            : "Os insumos foram consumidos/perdidos (registra perda).";
    }

    /// <summary>
    /// Requires a reason of at least <see cref="MinReasonLength"/> characters.
    /// A too-short reason shows an inline error rather than closing the dialog.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // The text is trimmed first, so "  ab " counts as two characters and is rejected.
        var reason = ReasonBox.Text.Trim();
        if (reason.Length < MinReasonLength)
        {
            ErrorText.Text = $"Informe um motivo com pelo menos {MinReasonLength} caracteres.";
            ReasonBox.Focus();
            return;
        }

        Reason = reason;
        ReturnToStock = ReturnToStockCheck.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
