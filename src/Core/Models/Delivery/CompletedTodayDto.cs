namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// Resumo do desempenho de entregas que ja chegaram ao fim (Concluded), no dia da
/// loja. Nao inclui Rejected nem Cancelled: aquilo nao foi entrega feita. So le o
/// snapshot ja decidido pelos canais, nunca recalcula.
/// </summary>
public class CompletedTodayDto
{
    /// <summary>
    /// Counts Concluded orders only; Rejected and Cancelled are reported apart in CancelledCount.
    /// </summary>
    public int Count { get; set; }
    public decimal ItemsTotal { get; set; }
    public decimal DeliveryFeeTotal { get; set; }
    public decimal GrandTotal { get; set; }

    /// <summary>
    /// Quantos ja concluidos ainda nao chegaram em Order, por cortesia ou por erro
    /// de transicao. Expoe o buraco que nao deixa o dia zerar.
    /// </summary>
    public int MissingSaleCount { get; set; }

    /// <summary>
    /// Quantos pedidos de canal acabaram cancelados depois da confirmacao: buraco na
    /// contagem do canal, que a contagem da loja jamais confere.
    /// </summary>
    public int CancelledCount { get; set; }

    public List<DeliveryOrderDto> Orders { get; set; } = [];
}
