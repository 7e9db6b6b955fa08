namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// Result of detaching; only Detached leaves the session reverted to Open.
/// </summary>
public enum DetachOutcome
{
    /// <summary>API confirmou a sincronia em segundos; SessionState já foi revertido para Open localmente.</summary>
    Detached,

    /// <summary>Offline (SQLite indisponível ou exception): intenção gravada no outbox (eventId reservado); SessionState cravado em Desync para evitar nova venda antes da sync.</summary>
    Queued,

    /// <summary>API recusou o DB write (4xx/timeout/exception) e não houve LocalEventOutbox disponível — estado cravado em Desync localmente; operador deve acionar admin.</summary>
    Failed,
}
