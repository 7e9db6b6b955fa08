/*
 * Publishes typed aggregate events scoped to a store and cash register, with an optional leader
 * PIN, and exposes a device id.
 */
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IEventPublisher
{
    Task<string> PublishAsync<TEvent>(
        string aggregateId,
        string aggregateType,
        string eventType,
        TEvent eventData,
        string storeId,
        string cashRegisterId,
        string? leaderPin = null);

    string GetDeviceId();
}
