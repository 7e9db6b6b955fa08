using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Decisão do sequence do device no momento de publicar. Só conta o que de fato vai pra fila de
/// sync: eventos já sincronizados (<c>SyncedAt</c> preenchido) não recebem sequence.
/// Isolado pra ser testável sem subir o publisher/DI.
/// </summary>
public static class DeviceSequence
{
    /// <summary>Próximo sequence = máximo já presente + 1 (começa em 1).</summary>
    public static long Next(long? currentMax) => (currentMax ?? 0) + 1;

    /// <summary>Evento entra na contagem do device.</summary>
    public static bool TakesSequence(LocalEvent localEvent) => localEvent.SyncedAt == null;
}
