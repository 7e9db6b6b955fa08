/*
 * Runs a background sync loop. After a 5-second start delay, each round resolves the sync and
 * session services from a new scope and runs a full sync for the session's store and cash
 * register. Rounds are 30 seconds apart, and the wait doubles after consecutive failures.
 */
using Brilalin.LordaZo.Core.Services.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Brilalin.LordaZo.Infrastructure.BackgroundServices;

public class SyncBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly TimeSpan _syncInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts consecutive failed rounds. A successful sync resets it to zero, and it is read only
    /// when computing the next delay.
    /// </summary>
    private int _failureCount;

    public SyncBackgroundService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a bit before starting to let the app initialize
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per round lets scoped services be disposed when the round ends.
                using var scope = _serviceProvider.CreateScope();
                var syncService = scope.ServiceProvider.GetRequiredService<ISyncService>();
                var sessionService = scope.ServiceProvider.GetRequiredService<ISessionService>();

                var storeId = sessionService.StoreId;
                // While no store is set in the session, the loop waits one base interval and
                // leaves the failure count untouched, because the backoff calculation below is
                // skipped.
                if (storeId == null)
                {
                    await Task.Delay(_syncInterval, stoppingToken);
                    continue;
                }

                var cashRegisterId = sessionService.CashRegisterId;

                // One full sync round for the current store and cash register.
                var result = await syncService.FullSyncAsync(storeId.Value, cashRegisterId, null, stoppingToken);

                if (result.Success)
                {
                    _failureCount = 0;
                }
                else
                {
                    _failureCount++;
                }
            }
            catch (Exception)
            {
                // Any exception counts as a failed round instead of ending the loop.
                _failureCount++;
            }

            // Wait for the next interval; failures back off exponentially up to 5 min.
            var delay = _failureCount > 0
                ? TimeSpan.FromSeconds(Math.Min(300, _syncInterval.TotalSeconds * Math.Pow(2, _failureCount - 1)))
                : _syncInterval;

            // For example, after 3 failures the wait is 30 × 2² = 120 s. After 5 failures it would
            // be 480 s, which the cap reduces to 300 s.
            await Task.Delay(delay, stoppingToken);
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        return base.StopAsync(cancellationToken);
    }
}
