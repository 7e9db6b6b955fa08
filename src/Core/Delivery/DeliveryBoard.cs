using Brilalin.LordaZo.Core.Models.Delivery;

namespace Brilalin.LordaZo.Core.Delivery;

/// <summary>
/// Board de entrega do painel PDV: separa os pedidos de delivery em colunas
/// pelo estado real do pedido e responde ao funcionario qual e o proximo passo.
/// </summary>
public static class DeliveryBoard
{
    // Quatro colunas: `preparo` fica separada de `prontos`.
    public const string ColumnNew = "novos";
    /// <summary>
    /// Orders in Accepted stay in this column until they are marked Ready, and only then move to
    /// `prontos`.
    /// </summary>
    public const string ColumnPreparing = "preparo";
    public const string ColumnReady = "prontos";
    public const string ColumnOnTheWay = "rota";

    public const int ResolutionReasonMinLength = 3;
    public const int ResolutionReasonMaxLength = 300;

    /// <summary>
    /// Coluna em que o pedido pertence. `null` quando o PDV ainda nao precisa
    /// agir. Pedidos cancelados e concluidos saem do board.
    /// </summary>
    public static string? ColumnFor(string status) => status switch
    {
        DeliveryOrderStatuses.Received => ColumnNew,
        DeliveryOrderStatuses.Accepting => ColumnNew,
        DeliveryOrderStatuses.Accepted => ColumnPreparing,
        DeliveryOrderStatuses.Ready => ColumnReady,
        DeliveryOrderStatuses.Dispatched => ColumnOnTheWay,
        _ => null,
    };

    /// <summary>Pedido agendado: tem horario marcado (ScheduledFor) e vai para "Pendentes agendados".</summary>
    public static bool IsScheduled(DeliveryOrderDto order) => order.ScheduledFor != null;

    /// <summary>Proximo passo que o PDV pode levar o pedido adiante.</summary>
    public static string? NextStep(string status) => status switch
    {
        DeliveryOrderStatuses.Accepted => DeliveryOrderStatuses.Ready,
        DeliveryOrderStatuses.Ready => DeliveryOrderStatuses.Dispatched,
        DeliveryOrderStatuses.Dispatched => DeliveryOrderStatuses.Concluded,
        _ => null,
    };

    /// <summary>
    /// Rejecting applies only before acceptance and cancelling only after it. Concluded and any
    /// other status allow neither.
    /// </summary>
    public static bool CanReject(string status) =>
        status is DeliveryOrderStatuses.Received or DeliveryOrderStatuses.Accepting;

    public static bool CanCancel(string status) =>
        status is DeliveryOrderStatuses.Accepted
            or DeliveryOrderStatuses.Ready
            or DeliveryOrderStatuses.Dispatched;

    /// <summary>
    /// Consequencias do cancelamento, listadas antes do funcionario confirmar.
    /// Vem do proprio pedido: ter venda no PDV, a origem ser o iFood e um
    /// pagamento online ja ter sido feito sao situacoes diferentes, e cada uma
    /// acrescenta um aviso.
    /// </summary>
    public static IReadOnlyList<string> CancellationConsequences(DeliveryOrderDto order)
    {
        // An order with no sale, a channel other than iFood and no prepaid payment gets an empty
        // list, so there is nothing to warn about.
        var consequences = new List<string>();

        // A non-null OrderId means a PDV sale exists for this delivery order.
        if (order.OrderId != null)
        {
            consequences.Add("A venda também é cancelada: o estoque volta e ela sai do caixa e dos relatórios.");
        }

        if (order.Channel == DeliveryOrderChannels.IFood)
        {
            consequences.Add("O pedido é cancelado no iFood, e o cliente é avisado por lá.");
        }

        // The refund notice is shown only for own-menu orders. An iFood order gets the iFood
        // notice even when it has a prepaid payment.
        if (order.Channel == DeliveryOrderChannels.OwnMenu
            && order.Payments.Any(p => p.IsPrepaid))
        {
            consequences.Add("O pagamento online é estornado ao cliente.");
        }

        return consequences;
    }

    /// <summary>
    /// `step` e um DeliveryOrderStatuses, nao uma acao.
    /// </summary>
    public static string StepLabel(string step) => step switch
    {
        DeliveryOrderStatuses.Ready => "Marcar como pronto",
        DeliveryOrderStatuses.Dispatched => "Saiu para entrega",
        DeliveryOrderStatuses.Concluded => "Marcar como entregue",
        _ => step,
    };

    /// <summary>
    /// Pedido do iFood que ja esta pronto fica em `prontos` esperando a
    /// retirada pelo canal: nao e atraso, so espera.
    /// </summary>
    public static bool IsAwaitingChannelPickup(DeliveryOrderDto order) =>
        order.Status == DeliveryOrderStatuses.Ready
        && order.Channel == DeliveryOrderChannels.IFood;

    /// <summary>
    /// An unknown channel is shown as its raw value instead of failing.
    /// </summary>
    public static string ChannelLabel(string channel) => channel switch
    {
        DeliveryOrderChannels.OwnMenu => "Cardápio próprio",
        DeliveryOrderChannels.IFood => "iFood",
        _ => channel,
    };

    /// <summary>
    /// Pedido cuja cozinha ja andou mas que esta sem venda no PDV: situacao
    /// anormal, nao pode ser tratada como pedido normal.
    /// </summary>
    public static bool IsMissingSale(DeliveryOrderDto order) =>
        order.OrderId == null
        && order.Status is DeliveryOrderStatuses.Accepted
            or DeliveryOrderStatuses.Ready
            or DeliveryOrderStatuses.Dispatched
            or DeliveryOrderStatuses.Concluded;

    /// <summary>
    /// Minutos de espera do pedido. Em Received e Accepting a referencia e o
    /// recebimento; depois, o aceite (ou o recebimento, sem aceite registrado).
    /// Nunca negativo.
    /// </summary>
    public static int ElapsedMinutes(DeliveryOrderDto order, DateTime nowUtc)
    {
        // Received and Accepting count from CreatedAt. Later statuses count from AcceptedAt, or
        // from CreatedAt when AcceptedAt is null.
        var since = order.Status is DeliveryOrderStatuses.Received or DeliveryOrderStatuses.Accepting
            ? order.CreatedAt
            : order.AcceptedAt ?? order.CreatedAt;

        // Partial minutes are dropped, so 89.7 minutes becomes 89. A reference time later than
        // nowUtc gives 0 instead of a negative number.
        var minutes = (int)Math.Floor((nowUtc - since).TotalMinutes);
        return minutes < 0 ? 0 : minutes;
    }

    /// <summary>
    /// 125 gives "2h05" and 59 gives "59 min". ElapsedMinutes never passes a negative value here.
    /// </summary>
    public static string ElapsedLabel(int minutes) => minutes >= 60
        ? $"{minutes / 60}h{minutes % 60:D2}"
        : $"{minutes} min";

    /// <summary>
    /// Rotulo do botao de aceitar. Enquanto o aceite esta em andamento, o iFood
    /// tem rotulo proprio de confirmacao.
    /// </summary>
    public static string AcceptLabel(DeliveryOrderDto order, bool pending) =>
        !pending && order.Status != DeliveryOrderStatuses.Accepting
            ? "Aceitar"
            : order.Channel == DeliveryOrderChannels.IFood
                ? "Confirmando com o iFood"
                : "Aceitando";

    /// <summary>"Pago online", ou "Dinheiro, troco para R$ 50,00". Null sem pagamento registrado.</summary>
    public static string? PaymentSummary(DeliveryOrderDto order)
    {
        // Only the first payment is summarized, and any further payments are ignored.
        var payment = order.Payments.FirstOrDefault();
        if (payment == null)
        {
            return null;
        }

        if (payment.IsPrepaid)
        {
            return "Pago online";
        }

        // The `is > 0` pattern excludes both null and zero, so no change text appears. `:C`
        // formats with the current culture.
        return payment.ChangeFor is > 0
            ? $"{payment.Description}, troco para {payment.ChangeFor:C}"
            : payment.Description;
    }

    /// <summary>
    /// Obs do pedido: a do cliente e a da entrega, uma por linha.
    /// </summary>
    public static string? NotesSummary(DeliveryOrderDto order)
    {
        // Null and blank notes are dropped and the rest are trimmed. When both are blank the
        // result is null, not an empty string.
        var notes = new[] { order.Notes, order.DeliveryObservations }
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Select(note => note!.Trim())
            .ToArray();

        return notes.Length == 0 ? null : string.Join(Environment.NewLine, notes);
    }

    /// <summary>
    /// Texto de quem confirmou e por onde. O campo `AcceptedVia` guarda o rotulo
    /// de dispositivo do proprio backend, que e outro vocabulario: o desktop
    /// espera os rotulos da interface.
    /// </summary>
    public static string? AcceptanceSummary(DeliveryOrderDto order, string? userName)
    {
        if (order.AcceptedAt == null)
        {
            return null;
        }

        // Backend device names are mapped to interface labels. An unknown value is shown as it is
        // stored.
        var via = order.AcceptedVia switch
        {
            "WebAdmin" => "Gestor de Pedidos",
            "Desktop" => "PDV",
            "Mobile" => "aplicativo",
            null => null,
            _ => order.AcceptedVia,
        };

        // A blank user name is treated the same as having no user.
        var who = string.IsNullOrWhiteSpace(userName) ? null : userName;
        // The time is converted to the machine's local time. A value with Unspecified kind is
        // treated as UTC by ToLocalTime.
        var at = order.AcceptedAt.Value.ToLocalTime().ToString("HH:mm");

        return (who, via) switch
        {
            (null, null) => $"Aceito às {at}",
            (null, _) => $"Aceito no {via} às {at}",
            (_, null) => $"Aceito por {who} às {at}",
            _ => $"Aceito por {who} no {via} às {at}",
        };
    }
}
