namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Conferência do hash Argon2id contra a senha informada: re-deriva com os
/// parâmetros embutidos na string PHC e compara os bytes.
/// </summary>
public interface IOfflineCredentialVerifier
{
    /// <param name="formattedHash">String PHC completa ($argon2id$v=19$m=...,t=...,p=...$salt$hash).</param>
    bool Verify(string password, string formattedHash);
}
