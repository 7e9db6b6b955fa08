namespace Brilalin.LordaZo.Core.Models.Kitchen;

/// <summary>Origem de um ticket da cozinha. Valores espelham o enum do servidor (KitchenTicketSource).</summary>
public static class KitchenTicketSources
{
    /// <summary>
    /// These strings must match the server names exactly; a renamed constant would no longer match
    /// tickets coming from the server.
    /// </summary>
    public const string Counter = "Counter";
    public const string Table = "Table";
    public const string Delivery = "Delivery";
}

/// <summary>Etapas do fluxo de um ticket.</summary>
public static class KitchenTicketStatuses
{
    /// <summary>
    /// Statuses are compared as plain strings, so spelling and case must stay identical to the
    /// server values.
    /// </summary>
    public const string Pending = "Pending";
    public const string Preparing = "Preparing";
    public const string Ready = "Ready";
    public const string Delivered = "Delivered";
    public const string Cancelled = "Cancelled";
}

/// <summary>Como o cliente consome o pedido. Valores espelham o servidor.</summary>
public static class KitchenTicketServiceModes
{
    public const string DineIn = "DineIn";
    public const string Takeaway = "Takeaway";
    public const string Delivery = "Delivery";
}
