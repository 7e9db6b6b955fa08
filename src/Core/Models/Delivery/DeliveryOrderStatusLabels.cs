namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// O vocabulario de status, nos dois canais, e nao so no iFood: o que um lojista
/// que um dia mude de plataforma entende e como ganhar ou nao dinheiro, nao o status
/// de outras pessoas.
///
/// Vive em um lugar so porque a "Retirada" (Pickup) e o "Aguardando retirada" no
/// Pronto nao sao detalhe de tela: sao uma promessa operacional, e o terminal do
/// motoboy (despacho) trata Delivery e Pickup de forma distinta.
/// </summary>
public static class DeliveryOrderStatusLabels
{
    /// <summary>
    /// Keys must match the backend's status strings exactly; lookup is case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["Received"] = "Novo",
        ["Accepting"] = "Confirmando",
        ["Accepted"] = "Em preparo",
        ["Ready"] = "Pronto",
        ["Dispatched"] = "Em rota",
        ["Concluded"] = "Concluído",
        ["Rejected"] = "Recusado",
        ["Cancelled"] = "Cancelado",
        ["Expired"] = "Expirado",
        ["AwaitingPayment"] = "Aguardando pagamento"
    };

    /// <summary>O rotulo em portugues; o proprio valor, se nao reconhecido.</summary>
    public static string For(string? status)
        => Labels.TryGetValue(status ?? string.Empty, out var label) ? label : status ?? string.Empty;
}
