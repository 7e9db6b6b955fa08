namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Dados do DANFE NFC-e para impressão do cupom fiscal.
/// </summary>
public class DanfeNfceData
{
    /// <summary>Venda original (dados do cliente, itens, pagamentos, subtotal, troco).</summary>
    public SalesReceiptData Sale { get; set; } = new();

    /// <summary>Chave de acesso da NFC-e (44 dígitos).</summary>
    public string AccessKey { get; set; } = string.Empty;

    /// <summary>Número da NFC-e.</summary>
    public int Number { get; set; }

    /// <summary>Série da NFC-e.</summary>
    public int Series { get; set; }

    /// <summary>Número do protocolo de autorização.</summary>
    public string ProtocolNumber { get; set; } = string.Empty;

    /// <summary>Data/hora de autorização pela SEFAZ.</summary>
    public DateTime AuthorizedAt { get; set; }

    /// <summary>Conteúdo do QR Code (URL de consulta + parâmetros).</summary>
    public string QrCodeContent { get; set; } = string.Empty;

    /// <summary>URL de consulta da chave de acesso.</summary>
    public string? ConsultationUrl { get; set; }

    /// <summary>Ambiente: 1 = Produção, 2 = Homologação.</summary>
    public int Environment { get; set; } = 1;

    /// <summary>Indica se a nota está em contingência offline.</summary>
    public bool IsContingency { get; set; }

    /// <summary>Indica se a nota foi cancelada.</summary>
    public bool IsCancelled { get; set; }
}
