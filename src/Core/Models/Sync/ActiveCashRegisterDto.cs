namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Snapshot do estado atual do caixa retornado pelo sync-updates.
/// Usado pelo Desktop para atualizar sua visão do estado de caixa sem precisar
/// reconstruir eventos históricos — o hub é a fonte de verdade.
/// </summary>
public class ActiveCashRegisterDto
{
    public Guid Id { get; set; }
    public Guid StoreId { get; set; }
    public Guid PosTerminalId { get; set; }
    /// <summary>
    /// Free-text status from the hub. It stays empty when the hub sends none.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public bool IsAdminOverride { get; set; }

    /// <summary>
    /// Terminals listed for this register. It is an empty list, not null, when none are sent.
    /// </summary>
    public List<Guid> ActiveTerminalIds { get; set; } = [];
}
