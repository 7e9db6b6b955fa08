namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// O envelope que o terminal do motoboy recebe por SSE: a dica de uma entrega que
/// ele precisa atender. Vive aqui, e nao no poller, porque o terminal assina o
/// envelope inteiro.
///
/// Carrega o bastante para o terminal abrir o detalhe sem consultar nada a mais:
/// quem consultava ia no ciclo de despacho e alcancava um pedido que so acusava
/// "nao despachado", que virava tela de erro, nao retry.
///
/// Os endereços e as observações do proprio pedido viajam fora do
/// <see cref="Order"/>: este e compartilhado com o caixa do fluxo normal e subi-lo
/// confunde entrega com mesa.
/// </summary>
public class TerminalFeedEntryDto
{
    public Guid DeliveryOrderId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string DisplayId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Timing { get; set; } = string.Empty;
    public DateTime? ScheduledFor { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here, unlike CustomerPhone on DeliveryOrderDto, so terminal code must handle a
    /// missing phone.
    /// </summary>
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? DeliveryObservations { get; set; }
    public string? Notes { get; set; }
    public decimal DeliveryFee { get; set; }
    /// <summary>
    /// Shared with the normal register flow, so delivery-only fields ride on the envelope rather
    /// than on this object.
    /// </summary>
    public OrderResultDto? Order { get; set; }

    // Ficha em vez de conta, quando e um pai rotulado no balcao: ai ItemsTotal,
    // TotalDiscount e GrandTotal carregam o que o snapshot do pedido leva o
    // lojista a esperar, e o que o cliente vai ver na confirmacao da ficha.
    // Sem esta sinalizacao o terminal interpreta esses mesmos campos como conta
    // de 0/01 e monta o checkout a zero, a tela que omitia o pix e nao oferecia
    // receber, com so o dinheiro habilitado.
    public bool IsTicketTerminal { get; set; }
    /// <summary>
    /// The three totals are read only when IsTicketTerminal is true; otherwise they may be null.
    /// </summary>
    public decimal? ItemsTotal { get; set; }
    public decimal? TotalDiscount { get; set; }
    public decimal? GrandTotal { get; set; }

    // O porque operacional de cada filho da ficha, item por item; so vem quando
    // ha nota.
    public List<string>? ItemNotes { get; set; }

    // Meios de pagamento, lista flat: iFood chega com um ou mais (e pode ser so
    // maquininha, sem saldo restante), proprio normalmente um.
    public List<DeliveryOrderPaymentDto> Payments { get; set; } = [];

    // Quando false, o envelope carrega um pedido que deixou de estar vivo: e o
    // terminal do motoboy encerrando a tela, em vez de um despacho. O caixa nao
    // deve usar isto, por isso tem default. Fica na entrada, externa ao payload
    // do pedido, para nao voltar em cada resposta da busca detalhada.
    public bool IsLive { get; set; } = true;
}
