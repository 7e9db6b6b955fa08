using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Login offline por cache de credencial. A senha informada é conferida contra o
/// hash Argon2id guardado na última sincronização online bem-sucedida.
/// </summary>
public interface IOfflineAuthService
{
    /// <summary>
    /// A null result is possible, so callers must handle it besides the success and failure cases.
    /// </summary>
    Task<OfflineLoginResult?> TryLoginOfflineAsync(string email, string password);
}

/// <summary>
/// None comes first so the default value means no failure.
/// </summary>
public enum OfflineLoginFailure { None, UserNotFound, OfflineLoginDisabled, NoCredentialCached, InvalidPassword }

/// <summary>
/// Succeeded carries the saved session and the response the login flow uses; otherwise Failure says why.
/// </summary>
public sealed record OfflineLoginResult(
    bool Succeeded,
    Brilalin.LordaZo.Core.Data.Entities.LocalSession? Session,
    Brilalin.LordaZo.Core.Models.Auth.AuthenticationResponse? Response,
    OfflineLoginFailure Failure = OfflineLoginFailure.None);
