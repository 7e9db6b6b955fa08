namespace Brilalin.LordaZo.Core.Services;

/// <summary>Decisão sobre um caixa guardado localmente: manter ou liberar.</summary>
public enum StoredRegisterDecision
{
    /// <summary>
    /// Keep is the default value, so an uninitialised decision keeps the stored register.
    /// </summary>
    Keep,
    Release
}
