namespace Brilalin.LordaZo.Features.History;

/// <summary>Situação fiscal de uma venda no histórico.</summary>
public enum FiscalSaleStatus
{
    NotEmitted,
    /// <summary>
    /// AwaitingSync covers sales not yet sent, so no fiscal result exists for them.
    /// </summary>
    AwaitingSync,
    InProgress,
    Authorized,
    Cancelled,
    Failed
}

/// <summary>Situação de sincronização de uma venda no histórico.</summary>
public enum SyncStatus
{
    /// <summary>
    /// Synced is the default value, so an unset status reads as synced.
    /// </summary>
    Synced,
    Pending,
    Failed
}
