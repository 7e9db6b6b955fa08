using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public interface IPaymentMethodCacheRepository
{
    /// <summary>
    /// Inserts or replaces by PaymentMethodId.
    /// </summary>
    Task UpsertAsync(LocalPaymentMethod method, CancellationToken ct = default);
    /// <summary>
    /// Unlike ReconcileStoreAsync, never deletes methods that are missing from the input.
    /// </summary>
    Task UpsertManyAsync(IEnumerable<LocalPaymentMethod> methods, CancellationToken ct = default);

    /// <summary>
    /// Replica exatamente o conjunto server da loja (upsert + apaga o que sumiu) —
    /// usado pelo sync-client a cada ciclo para que desativações/exclusões na API
    /// derrubem o método no terminal.
    /// </summary>
    Task ReconcileStoreAsync(string storeId, IEnumerable<LocalPaymentMethod> methods, CancellationToken ct = default);

    Task DeleteAsync(string paymentMethodId, CancellationToken ct = default);

    /// <summary>
    /// Lists methods for one store and terminal.
    /// </summary>
    Task<List<LocalPaymentMethod>> ListAvailableForTerminalAsync(string storeId, string posTerminalId, CancellationToken ct = default);

    /// <summary>Administração local: todos os métodos da loja (inclui inativos), mais novos primeiro.</summary>
    Task<List<LocalPaymentMethod>> ListByStoreAsync(string storeId, CancellationToken ct = default);
}
