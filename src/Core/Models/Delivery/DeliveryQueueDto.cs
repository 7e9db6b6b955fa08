namespace Brilalin.LordaZo.Core.Models.Delivery;

/// <summary>
/// One poll of the queue screen: session, live orders, channel states and the day's completed
/// count.
/// </summary>
public class DeliveryQueueDto
{
    /// <summary>
    /// Null when no delivery session is open.
    /// </summary>
    public DeliverySessionDto? Session { get; set; }
    public int CompletedTodayCount { get; set; }
    public List<DeliveryOrderDto> Orders { get; set; } = new();
    public List<ChannelStatusDto> Channels { get; set; } = new();
}

/// <summary>
/// Label is a computed getter without JsonIgnore, so System.Text.Json writes it out whenever this
/// object is serialized.
/// </summary>
public class ChannelStatusDto
{
    public string Channel { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsLive { get; set; }

    // Label de exibicao com o cardapio proprio do outro lado, em vez do agnostico
    // de enum "OwnMenu".
    public string Label => Channel switch
    {
        "OwnMenu" => IsLive ? "Cardápio próprio: publicado" : "Cardápio próprio: fora do ar",
        "IFood" => IsLive ? "iFood: conectado" : "iFood: desconectado",
        _ => Channel + ": " + Status
    };
}
