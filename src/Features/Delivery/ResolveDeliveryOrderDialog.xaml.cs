using System.Windows;
using Brilalin.LordaZo.Core.Delivery;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Coleta o motivo da recusa ou do cancelamento de um pedido de entrega. O MESMO
/// dialogo serve aos dois: a resolucao escolhida muda o titulo, o texto e o rotulo
/// do botao, e o cancelamento ainda lista as consequencias do fluxo desfeito. O
/// teto e o minimo do motivo sao conferidos aqui.
/// </summary>
public partial class ResolveDeliveryOrderDialog : Window
{
    public string Reason { get; private set; } = string.Empty;

    public ResolveDeliveryOrderDialog(
        Core.Models.Delivery.DeliveryOrderDto order,
        DeliveryResolution resolution)
    {
        InitializeComponent();

        // The channel label is used only in the refusal text.
        var channel = DeliveryBoard.ChannelLabel(order.Channel);

        if (resolution == DeliveryResolution.Cancel)
        {
            Title = "Cancelar pedido";
            TitleText.Text = $"Cancelar o pedido #{order.DisplayId}?";
            DescriptionText.Text = "O pedido sai do quadro e o cancelamento não pode ser desfeito.";
            ReasonLabel.Text = "Motivo do cancelamento";
            ConfirmButton.Content = "Cancelar pedido";

            // The panel stays collapsed when there are no consequences, so cancelling a plain
            // order shows no empty list.
            var consequences = DeliveryBoard.CancellationConsequences(order);
            if (consequences.Count > 0)
            {
                ConsequencesList.ItemsSource = consequences;
                ConsequencesPanel.Visibility = Visibility.Visible;
            }
        }
        else
        {
            Title = "Recusar pedido";
            TitleText.Text = $"Recusar o pedido #{order.DisplayId}?";
            DescriptionText.Text = $"O pedido será recusado no {channel} e sairá do quadro.";
            ReasonLabel.Text = "Motivo da recusa";
            ConfirmButton.Content = "Recusar pedido";
        }

        // The maximum is enforced by the text box itself; the minimum is checked only when
        // confirming.
        ReasonBox.MaxLength = DeliveryBoard.ResolutionReasonMaxLength;
        ReasonBox.Focus();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed first, so whitespace around the text does not count toward the minimum and is
        // not stored.
        var reason = ReasonBox.Text.Trim();

        // A recusa/cancelamento so passa com motivo.
        if (reason.Length < DeliveryBoard.ResolutionReasonMinLength)
        {
            ErrorText.Text = "Informe um motivo com pelo menos 3 caracteres.";
            ReasonBox.Focus();
            return;
        }

        // Reason keeps its empty default unless the dialog closes with true.
        Reason = reason;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
