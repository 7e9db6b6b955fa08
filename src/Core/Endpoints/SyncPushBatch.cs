using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Endpoints;

/// <summary>
/// Escolhe quais eventos pendentes vão na próxima rodada de POST /sync/events.
/// Um evento que já falhou espera a janela de backoff contada da última tentativa
/// (LastRetryAt), que dobra a cada falha contada em RetryCount, até o teto.
/// </summary>
public static class SyncPushBatch
{
    public static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>15s, 30s, 60s, 120s, 240s, e 5 min daí em diante.</summary>
    public static TimeSpan BackoffFor(int retryCount)
    {
        var seconds = BaseBackoff.TotalSeconds * Math.Pow(2, Math.Clamp(retryCount, 0, 16));
        return seconds >= MaxBackoff.TotalSeconds ? MaxBackoff : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Nunca tentado (sem LastRetryAt) está sempre pronto.</summary>
    public static bool IsReady(LocalEvent localEvent, DateTime nowUtc) =>
        localEvent.LastRetryAt is not { } lastRetry
        || nowUtc - lastRetry >= BackoffFor(localEvent.RetryCount);

    /// <summary>
    /// Mantém a ordem recebida (a ordem causal do repositório); eventos ainda no backoff são
    /// pulados e os seguintes prontos completam o lote. ignoreBackoff envia todos de uma vez.
    /// </summary>
    public static List<LocalEvent> Select(IEnumerable<LocalEvent> unsyncedEvents, DateTime nowUtc, int batchSize, bool ignoreBackoff)
        => unsyncedEvents
            .Where(e => ignoreBackoff || IsReady(e, nowUtc))
            .Take(Math.Max(0, batchSize))
            .ToList();
}
