using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public interface ILocalEventRepository
{
    /// <summary>
    /// Appends one event to the outbox as pending.
    /// </summary>
    Task AddEventAsync(LocalEvent localEvent);
    /// <summary>
    /// Returns at most 200 pending events per call by default, so large backlogs upload in batches.
    /// </summary>
    Task<List<LocalEvent>> GetUnsyncedEventsAsync(int limit = 200);
    /// <summary>
    /// Returns the stored installation id, creating it on first use.
    /// </summary>
    Task<string> GetOrCreateInstallationIdAsync();

    /// <summary>
    /// Maior DeviceSequence emitido por esta instalação ou <c>null</c> quando não há
    /// nenhum evento. Usado pelo sync-client para copiar no Envelope e permitir gap
    /// detection server-side.
    /// </summary>
    Task<long?> GetMaxDeviceSequenceAsync(string deviceInstallId);

    /// <summary>
    /// <c>true</c> quando há um CashRegisterOpened ainda não sincronizado para a caixa
    /// informada no outbox — borda de aviso do checkout: a abertura está na fila mesmo
    /// sem internet e sobe sozinha quando voltar.
    /// </summary>
    Task<bool> HasUnsentCashRegisterOpenAsync(string cashRegisterId);

    /// <summary>
    /// Quantos eventos ainda não foram enviados — restraint no spawn inicial do sync client:
    /// quando a fila está vazia a task de sync sequer é criada. Independe do usuário logado.
    /// </summary>
    Task<int> CountPendingEventsAsync();

    /// <summary>
    /// Sets SyncedAt on the given ids; after that they no longer count as pending.
    /// </summary>
    Task MarkEventsAsSyncedAsync(IEnumerable<string> eventIds);
    /// <summary>
    /// The caller supplies the new retry count; it is not incremented here.
    /// </summary>
    Task UpdateEventSyncErrorAsync(string eventId, string errorMessage, int retryCount);

    /// <summary>Eventos do mesmo aggregate, ordenados do mais antigo para o mais recente (timeline).</summary>
    Task<List<LocalEvent>> GetEventsByAggregateAsync(string aggregateId, string aggregateType);

    /// <summary>
    /// Deletes only synced events, so pending sales survive the cleanup.
    /// </summary>
    Task DeleteSyncedEventsOlderThanAsync(DateTime cutoffDate);
    /// <summary>
    /// Also limited to synced events.
    /// </summary>
    Task DeleteAllSyncedEventsAsync();

    /// <summary>Eventos de uma caixa filtrados por tipo.</summary>
    Task<List<LocalEvent>> GetEventsByCashRegisterAsync(string cashRegisterId, string eventType);

    /// <summary>Vendas não-sincronizadas do PDV (fallback quando API volta 404).</summary>
    Task<List<LocalEvent>> GetUnsyncedSalesForCashRegisterAsync(string cashRegisterId);

    /// <summary>
    /// Todos os eventos do outbox, mais recentes primeiro — alimenta a tela admin "Eventos"
    /// (reconciliação: confrontar com o backoffice). Limite para não travar com histórico grande.
    /// </summary>
    Task<List<LocalEvent>> GetAllEventsAsync(int limit = 500);
}
