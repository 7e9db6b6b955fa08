namespace Brilalin.LordaZo.Core.Services;

/// <summary>Quando imprimir o ticket da venda.</summary>
public enum TicketPrint
{
    /// <summary>
    /// None is the default value, so an unset preference prints no ticket.
    /// </summary>
    None,
    KitchenCopy,
    Always
}
