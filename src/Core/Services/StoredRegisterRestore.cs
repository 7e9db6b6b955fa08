namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Decide se o caixa guardado localmente continua valendo, a partir do estado que o servidor
/// informa e de uma abertura local ainda não enviada.
/// </summary>
public static class StoredRegisterRestore
{
    /// <summary>
    /// "Open" keeps the register and "Closed" releases it. Any other state means the server has no
    /// such open register: it is kept only while its open event still waits in the local outbox,
    /// because then the server cannot know about it yet.
    /// </summary>
    public static StoredRegisterDecision Decide(string state, bool hasUnsentOpen)
    {
        if (string.Equals(state, "Open", StringComparison.OrdinalIgnoreCase))
        {
            return StoredRegisterDecision.Keep;
        }

        if (string.Equals(state, "Closed", StringComparison.OrdinalIgnoreCase))
        {
            return StoredRegisterDecision.Release;
        }

        return hasUnsentOpen ? StoredRegisterDecision.Keep : StoredRegisterDecision.Release;
    }
}
