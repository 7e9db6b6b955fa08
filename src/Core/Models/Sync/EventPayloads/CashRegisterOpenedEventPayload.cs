namespace Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

public class CashRegisterOpenedEventPayload
{
    /// <summary>
    /// Ids travel as strings in this payload, unlike the Guid fields of the sync snapshots.
    /// </summary>
    public string CashRegisterId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    /// <summary>
    /// Id do DeviceRegister (GUID hardware) que abriu o turno.
    /// Opcional: preenchido apenas quando o terminal já está registrado no Web.
    /// </summary>
    public string? PosTerminalId { get; set; }
    public decimal InitialCashAmount { get; set; }
    public DateTime OpenedAt { get; set; }
}
